using System.Windows.Controls;

namespace BridaVex.Pos.Views;

public partial class PosSettingsView : UserControl
{
    /// <summary>
    /// This view has no code-behind logic; it is built entirely from its markup.
    /// </summary>
    public PosSettingsView() => InitializeComponent();
}
