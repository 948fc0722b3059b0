using System.Windows.Controls;

namespace BridaVex.Shared.Views;

public partial class FiscalDevicesView : UserControl
{
    public FiscalDevicesView() => InitializeComponent();
}
