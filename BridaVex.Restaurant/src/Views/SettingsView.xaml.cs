namespace BridaVex.Restaurant.Views;

public partial class SettingsView
{
    public SettingsView() => InitializeComponent();
}
