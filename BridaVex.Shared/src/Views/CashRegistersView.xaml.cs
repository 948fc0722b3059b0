using System.Windows.Controls;

namespace BridaVex.Shared.Views;

public partial class CashRegistersView : UserControl
{
    public CashRegistersView() => InitializeComponent();
}
