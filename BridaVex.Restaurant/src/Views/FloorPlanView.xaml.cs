namespace BridaVex.Restaurant.Views;

public partial class FloorPlanView
{
    /// <summary>
    /// Only loads the XAML; this page has no code-behind logic.
    /// </summary>
    public FloorPlanView() => InitializeComponent();
}
