using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaVex.Pos.ViewModels;

namespace BridaVex.Pos.Views;

public partial class PosSaleView : UserControl
{
    /// <summary>
    /// The two converters are copied from the main window into this view's resources, so this view
    /// expects to be created after the main window exists.
    /// </summary>
    public PosSaleView()
    {
        // The main window registers its converters in code; this view uses them under the same keys.
        foreach (var key in new[] { "BoolToVis", "PaymentMethodConv" })
            Resources[key] = Application.Current.MainWindow.FindResource(key);
        // Runs after the converters are copied in, because static resource references in the
        // markup are resolved while it loads.
        InitializeComponent();
        Loaded += (_, _) => FocusBarcode();
        // The focus request moves from the old view model to the new one, so a replaced view model
        // no longer moves focus here.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PosViewModel old)
                old.FocusBarcodeRequested -= FocusBarcode;
            if (e.NewValue is PosViewModel vm)
                vm.FocusBarcodeRequested += FocusBarcode;
        };
    }

    /// <summary>
    /// Focus is queued on the dispatcher, so it is set after the current event handler returns.
    /// </summary>
    private void FocusBarcode() => Dispatcher.BeginInvoke(() => Keyboard.Focus(BarcodeBox));
}
