/*
 * Builds the shell window: it loads the XAML, sets the versioned title, fits the window to the
 * work area with 960×560 and sets a new MainViewModel as its data context.
 */
using BridaVex.Erp.ViewModels;
using BridaVex.Shared.Helpers;

namespace BridaVex.Erp;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Title = ProductVersion.WindowTitle("BridaVex ERP");
        WindowWorkArea.Apply(this, true, 960, 560);
        DataContext = new MainViewModel();
    }
}
