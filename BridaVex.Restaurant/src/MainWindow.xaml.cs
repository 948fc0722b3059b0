using System.Windows;
using BridaVex.Restaurant.ViewModels;
using BridaVex.Shared.Helpers;

namespace BridaVex.Restaurant;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Title = ProductVersion.WindowTitle("BridaVex – Restoran");
        WindowWorkArea.Apply(this, true, 1024, 640);
        // Created here, on the UI thread, since its inbox polling runs on a DispatcherTimer.
        DataContext = new MainViewModel();
    }

    /// <summary>The fiscal page has no command: the view model builds its embedded view.</summary>
    private void OnFiscalDevicesClick(object sender, RoutedEventArgs e) =>
        ((MainViewModel)DataContext).ShowFiscalDevicesPage();
}
