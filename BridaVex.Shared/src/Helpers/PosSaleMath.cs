using BridaVex.Shared.Models;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Shared.Helpers;

/// <summary>Cart arithmetic, computed the way the server books the sale.</summary>
public static class PosSaleMath
{
    public static bool LinePricesIncludeVat(IEnumerable<CartLine> lines) => lines.All(l => l.PriceIncludesVat);

    /// <summary>Quantity × price less the line discount, before VAT when prices exclude it.</summary>
    public static double LineTotal(double unitPrice, double quantity, double discountPercent) =>
        Math.Round(quantity * unitPrice * (1 - discountPercent / 100), 2);

    /// <summary>Sum of the lines with VAT.</summary>
    public static double Subtotal(IEnumerable<CartLine> lines) =>
        Math.Round(lines.Sum(l => l.PriceIncludesVat ? l.LineTotal : l.LineTotal * (1 + l.TaxRate / 100)), 2);

    public static double Total(IEnumerable<CartLine> lines, double documentDiscount) =>
        Math.Max(0, Math.Round(Subtotal(lines) - documentDiscount, 2));

    /// <summary>Sale price when set, else list price, else the item's display price.</summary>
    public static double PriceOf(ItemDto item, ItemVariantDto? variant) =>
        variant is { SalePrice: > 0 } ? variant.SalePrice
        : variant is { ListPrice: > 0 } ? variant.ListPrice
        : item.DisplayPrice;
}
