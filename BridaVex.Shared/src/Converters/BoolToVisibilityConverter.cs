using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BridaVex.Shared.Converters;

/// <summary>true → Visible, false → Collapsed; the parameter "invert" swaps them.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The two tests are compared with != (an exclusive or): true with "invert", or false without
    /// it, gives Collapsed. Null and non-bool values count as false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is true) != (parameter as string == "invert") ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Visible gives true, or false under "invert"; Hidden counts the same as Collapsed.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is Visibility.Visible) != (parameter as string == "invert");
}

public sealed class StringNotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values give true, in both directions.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>Payment method code → Turkish label (CASH → Nakit); unknown codes are shown as they are.</summary>
public sealed class PaymentMethodConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToUpperInvariant() switch
        {
            "CASH" => "Nakit",
            "CARD" => "Kart",
            "MEAL_CARD" => "Yemek kartı",
            "ON_ACCOUNT" => "Açık hesap",
            _ => value ?? ""
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
