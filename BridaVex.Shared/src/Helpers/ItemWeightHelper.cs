using BridaVex.Shared.Models;

namespace BridaVex.Shared.Helpers;

public static class ItemWeightHelper
{
    private static readonly string[] WeightUnits = ["kg", "kilogram", "g", "gr", "gram"];

    public static bool IsWeighted(ItemDto item) => item.SellByWeight;

    /// <summary>Sold in a weight unit, so the quantity comes from the scale.</summary>
    public static bool IsScaleItem(ItemDto item) => WeightUnits.Contains(item.Unit.Trim().ToLowerInvariant());

    /// <summary>"KG" for weighed items, the unit for other non-piece units, else nothing.</summary>
    public static string? UnitBadge(ItemDto item) =>
        IsWeighted(item) || IsScaleItem(item) ? "KG"
        : string.IsNullOrWhiteSpace(item.Unit) || item.Unit.Equals("Adet", StringComparison.OrdinalIgnoreCase) ? null
        : item.Unit.ToUpperInvariant();
}
