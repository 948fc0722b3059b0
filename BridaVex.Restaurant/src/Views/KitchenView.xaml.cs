namespace BridaVex.Restaurant.Views;

public partial class KitchenView
{
    /// <summary>
    /// Only loads the XAML; kitchen commands live outside the view.
    /// </summary>
    public KitchenView() => InitializeComponent();
}
