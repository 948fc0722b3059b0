namespace BridaVex.Restaurant.Views;

public partial class PlatformInboxView
{
    /// <summary>
    /// Only loads the XAML; the inbox view has no code-behind logic.
    /// </summary>
    public PlatformInboxView() => InitializeComponent();
}
