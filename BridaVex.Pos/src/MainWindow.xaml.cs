/*
 * Builds the main window with MainViewModel as its DataContext, and lets Escape trigger the view
 * model's back command.
 */
using System.Windows.Input;
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Converters;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Services;

namespace BridaVex.Pos;

public partial class MainWindow
{
    public MainWindow()
    {
        // The converters are added before InitializeComponent so that the XAML can resolve these
        // resource keys while it loads.
        Resources.Add("BoolToVis", new BoolToVisibilityConverter());
        Resources.Add("StringNotEmptyToVis", new StringNotEmptyToVisibilityConverter());
        Resources.Add("InverseBool", new InverseBoolConverter());
        Resources.Add("PaymentMethodConv", new PaymentMethodConverter());
        InitializeComponent();
        Title = ProductVersion.WindowTitle("BridaVex – Hızlı Satış");
        WindowWorkArea.Apply(this, true, 960, 560);
        DataContext = new MainViewModel();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape acts only while page chrome is shown and GoBackCommand can run. Handled is set
        // only after executing, so otherwise the key keeps routing.
        if (DataContext is not MainViewModel vm || !vm.ShowPageChrome)
        {
            return;
        }

        if (!vm.GoBackCommand.CanExecute(null))
        {
            return;
        }

        vm.GoBackCommand.Execute(null);
        e.Handled = true;
    }
}
