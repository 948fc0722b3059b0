/*
 * Defines the product search request and result and the product record shown in the designer.
 * ProductSearchOptions carries filters and paging. ProductSearchResult reports a page and totals.
 * ProductItem exposes read-only display strings, formatted with Turkish culture, for lists and
 * label fields.
 */
using System.Globalization;
using System.Text.Json;
using BridaVex.Shared.Models;

namespace BridaVex.LabelDesigner.Services;

public sealed class ProductSearchOptions
{
    public string? Query { get; set; }
    public string? CategoryId { get; set; }
    public string? BrandId { get; set; }
    public bool? HasBarcode { get; set; }
    public double? MinPrice { get; set; }
    public double? MaxPrice { get; set; }
    public string? Unit { get; set; }
    public int Skip { get; set; }
    public int Limit { get; set; } = 500;
    public int Page { get; set; } = 1;
}

public sealed class ProductSearchResult
{
    public List<ProductItem> Items { get; init; } = [];
    public long TotalCount { get; init; }
    public int Page { get; init; } = 1;
    public int Limit { get; init; } = 500;
    public int TotalPages { get; init; }
    /// <summary>
    /// When TotalPages is known, it decides; otherwise the count is estimated, e.g. Page 2, Limit
    /// 500, TotalCount 1200 gives 1000 &lt; 1200, so there is more.
    /// </summary>
    public bool HasMore => TotalPages > 0 ? Page < TotalPages : Page * Limit < TotalCount;
}

/// <summary>Ürün verisi.</summary>
public sealed class ProductItem
{
    /// <summary>
    /// Turkish formatting uses a comma for decimals and a period for grouping, so 1234.5 with "N2"
    /// becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string StockCode { get; init; } = "";
    public string Description { get; init; } = "";
    public double Price { get; init; }
    public string Barcode { get; init; } = "";
    public string Unit { get; init; } = "Adet";
    public string UnitCode { get; init; } = "ADET";
    public double PurchasePrice { get; init; }
    public double FastSalePrice { get; init; }
    public int Vat { get; init; }
    public double Stock { get; init; }
    public string Currency { get; init; } = "TRY";
    public string CategoryId { get; init; } = "";
    public string CategoryName { get; init; } = "";
    public string BrandName { get; init; } = "";
    /// <summary>
    /// These three properties are settable after construction, while the other data properties are
    /// init-only.
    /// </summary>
    public string ProductOrigin { get; set; } = "";
    public string ProductContent { get; set; } = "";
    public string EnrichmentHint { get; set; } = "";
    public string Allergens { get; init; } = "";
    public string NetQuantity { get; init; } = "";
    public string BestBefore { get; init; } = "";
    public string ExpiryDate { get; init; } = "";
    public string StorageConditions { get; init; } = "";
    public string NutritionInfo { get; init; } = "";
    public string AlcoholByVolume { get; init; } = "";
    public string UsageInstructions { get; init; } = "";
    public string PreviousPrice { get; init; } = "";
    public string Ingredients { get; init; } = "";
    public string ProducerName { get; init; } = "";
    public ItemDto? Source { get; init; }

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? StockCode : Name;
    public string DisplayPrice => FormatMoney(Price, Currency);
    public string DisplayOrigin => string.IsNullOrWhiteSpace(ProductOrigin) ? "—" : ProductOrigin;
    /// <summary>
    /// NetQuantity is preferred, then ProductContent, then a dash placeholder.
    /// </summary>
    public string DisplayNetContent =>
        !string.IsNullOrWhiteSpace(NetQuantity) ? NetQuantity :
        !string.IsNullOrWhiteSpace(ProductContent) ? ProductContent : "—";

    /// <summary>
    /// The dash placeholder is turned back into null before calling the calculator, so it is never
    /// parsed as a quantity.
    /// </summary>
    public string DisplayUnitPrice =>
        BridaVex.Shared.Services.UnitPriceCalculator.ComputeFormatted(Price, DisplayNetContent == "—" ? null : DisplayNetContent, Unit);
    /// <summary>
    /// Shows up to three decimals without trailing zeros, e.g. 2.5 becomes "2,5" and 3 becomes "3".
    /// </summary>
    public string DisplayStock => Stock.ToString("0.###", Tr);
    public string DisplayVat => Vat.ToString();
    public string DisplayLine => $"{DisplayName}  ·  {StockCode}  ·  {DisplayPrice}  ·  {DisplayOrigin}  ·  {DisplayNetContent}";

    private static string FormatMoney(double value, string currency)
    {
        // "TRY" in any case gets the lira sign; any other code is appended as given, e.g. 10 with
        // "EUR" becomes "10,00 EUR".
        var sym = string.Equals(currency, "TRY", StringComparison.OrdinalIgnoreCase) ? "₺" : currency;
        return value.ToString("N2", Tr) + " " + sym;
    }
}
