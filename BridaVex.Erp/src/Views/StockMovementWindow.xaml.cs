using System.Windows;
using BridaVex.Erp.ViewModels;

namespace BridaVex.Erp.Views;

/// <summary>The stock in/out dialog; it closes itself when the view model reports Closed.</summary>
public partial class StockMovementWindow : Window
{
    public StockMovementWindow(StockMovementViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Closed += result => DialogResult = result;
    }
}
