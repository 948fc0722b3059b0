/*
 * Code-behind for the platforms view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class PlatformsView : UserControl
{
    public PlatformsView() => InitializeComponent();
}
