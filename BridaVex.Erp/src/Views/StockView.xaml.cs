using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class StockView : UserControl
{
    /// <summary>
    /// Code-behind for the stock list view; it only loads its XAML.
    /// </summary>
    public StockView() => InitializeComponent();
}
