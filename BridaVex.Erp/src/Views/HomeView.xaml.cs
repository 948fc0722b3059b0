/*
 * Code-behind for the home hub view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BridaVex.Erp.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}
