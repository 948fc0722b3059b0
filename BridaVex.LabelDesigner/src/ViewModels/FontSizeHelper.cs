/*
 * Keeps font sizes within 6–500 for the field view model: FontSize clamps through Clamp, and
 * FontSizeText formats and parses through Format and TryParse. SuggestedSizes builds the list of
 * preset sizes.
 */
namespace BridaVex.LabelDesigner.ViewModels;

/// <summary>Word tarzı yazı boyutu: listeden seç veya 500'e kadar yaz.</summary>
internal static class FontSizeHelper
{
    public const double Min = 6;
    public const double Max = 500;

    public static double Clamp(double value) => Math.Clamp(value, Min, Max);

    public static string Format(double value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    public static bool TryParse(string? text, out double value)
    {
        value = Min;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // The comma is first read as a decimal point under the invariant culture, so "10,5" gives
        // 10.5 in any locale, and the current culture is tried only when that fails. A parsed
        // value is clamped, so "600" yields 500.
        if (double.TryParse(
                text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
        {
            value = Clamp(value);
            return true;
        }

        if (double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value))
        {
            value = Clamp(value);
            return true;
        }

        return false;
    }

    /// <summary>6–48 arası 1’er adım, üstünde 4, 8 ve 20'şer adım.</summary>
    public static IReadOnlyList<double> SuggestedSizes()
    {
        var list = new List<double>();
        for (var s = 6; s <= 48; s++)
            list.Add(s);
        for (var s = 52; s <= 120; s += 4)
            list.Add(s);
        for (var s = 128; s <= 240; s += 8)
            list.Add(s);
        for (var s = 260; s <= Max; s += 20)
            list.Add(s);
        return list;
    }
}
