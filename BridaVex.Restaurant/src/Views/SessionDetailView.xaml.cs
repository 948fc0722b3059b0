namespace BridaVex.Restaurant.Views;

public partial class SessionDetailView
{
    /// <summary>
    /// Only loads the XAML; session details come from bound data.
    /// </summary>
    public SessionDetailView() => InitializeComponent();
}
