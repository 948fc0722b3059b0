using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class TradeDocumentView : UserControl
{
    /// <summary>
    /// Code-behind for the trade document view; it only loads its XAML.
    /// </summary>
    public TradeDocumentView() => InitializeComponent();
}
