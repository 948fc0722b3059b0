/*
 * Code-behind for the invoice sending view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class EFaturaSendView : UserControl
{
    public EFaturaSendView() => InitializeComponent();
}
