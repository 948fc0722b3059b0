/*
 * Code-behind for the incoming invoices view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class EFaturaInboxView : UserControl
{
    public EFaturaInboxView() => InitializeComponent();
}
