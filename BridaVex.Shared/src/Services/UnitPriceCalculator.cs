using System.Globalization;
using System.Text.RegularExpressions;

namespace BridaVex.Shared.Services;

/// <summary>The price per kg, litre or piece that price labels show beside the sale price.</summary>
public static partial class UnitPriceCalculator
{
    private static readonly CultureInfo Tr = new("tr-TR");

    [GeneratedRegex(@"^\s*(\d+(?:[.,]\d+)?)\s*(kg|gr|g|lt|l|ml|cl|adet)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NetContentPattern();

    /// <summary>
    /// "500 g" at 40 gives "80,00 ₺/kg". Without a readable net content, a kg or litre unit gives
    /// the price itself per unit; otherwise "—".
    /// </summary>
    public static string ComputeFormatted(double price, string? netContent, string unit)
    {
        var match = NetContentPattern().Match(netContent ?? "");
        var (amount, per) = match.Success
            ? Normalize(double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture), match.Groups[2].Value.ToLowerInvariant())
            : (1.0, unit?.Trim().ToLowerInvariant() switch { "kg" => "kg", "l" or "lt" or "litre" => "L", _ => null });
        if (per == null || amount <= 0)
            return "—";
        return (price / amount).ToString("N2", Tr) + " ₺/" + per;
    }

    private static (double Amount, string Per) Normalize(double amount, string unit) => unit switch
    {
        "g" or "gr" => (amount / 1000, "kg"),
        "ml" => (amount / 1000, "L"),
        "cl" => (amount / 100, "L"),
        "l" or "lt" => (amount, "L"),
        "adet" => (amount, "adet"),
        _ => (amount, "kg")
    };
}
