using System.Globalization;
using System.Windows.Data;

namespace BridaVex.Restaurant;

/// <summary>
/// For the SelectedItem of a list the view model reloads: clearing the list makes the control write
/// null over the selection. That write is dropped; the view model re-selects by id after the reload.
/// </summary>
public sealed class KeepSelectionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value ?? Binding.DoNothing;
}
