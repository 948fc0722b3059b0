/*
 * Code-behind for the settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
