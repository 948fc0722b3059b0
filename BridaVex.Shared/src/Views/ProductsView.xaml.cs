using System.Windows.Controls;

namespace BridaVex.Shared.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();
}
