/*
 * Code-behind for the parties view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class PartiesView : UserControl
{
    public PartiesView() => InitializeComponent();
}
