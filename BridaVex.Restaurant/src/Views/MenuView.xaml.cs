namespace BridaVex.Restaurant.Views;

public partial class MenuView
{
    /// <summary>
    /// Only loads the XAML; loading the menu happens through LoadCommand.
    /// </summary>
    public MenuView() => InitializeComponent();
}
