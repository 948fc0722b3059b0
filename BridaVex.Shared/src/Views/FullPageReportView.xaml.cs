using System.Windows.Controls;

namespace BridaVex.Shared.Views;

public partial class FullPageReportView : UserControl
{
    public FullPageReportView() => InitializeComponent();
}
