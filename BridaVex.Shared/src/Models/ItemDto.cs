/*
 * Items, their variants and the result of a barcode lookup as the API returns them;
 * PosSaleMath.PriceOf prices a sale from a variant's SalePrice or ListPrice when positive, else
 * from DisplayPrice.
 */
namespace BridaVex.Shared.Models;

public sealed class ItemDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to Adet, which ItemWeightHelper.UnitBadge treats as a plain piece unit with no
    /// badge; weight units such as kg make IsScaleItem true.
    /// </summary>
    public string Unit { get; set; } = "Adet";
    public bool SellByWeight { get; set; }
    public int VatRate { get; set; }
    public double DisplayPrice { get; set; }
    public string? DisplayBarcode { get; set; }
    public string? CategoryName { get; set; }
    public string? BrandName { get; set; }
    public string? Description { get; set; }
    public string? ProductOrigin { get; set; }
    public string? ProductContent { get; set; }
    public string? NetQuantity { get; set; }
    public string? Ingredients { get; set; }
    public string? Allergens { get; set; }
    /// <summary>
    /// The dates, the alcohol rate and PreviousPrice are strings, not DateTime values or numbers.
    /// </summary>
    public string? BestBefore { get; set; }
    public string? ExpiryDate { get; set; }
    public string? StorageConditions { get; set; }
    public string? NutritionInfo { get; set; }
    public string? AlcoholByVolume { get; set; }
    public string? UsageInstructions { get; set; }
    public string? PreviousPrice { get; set; }
    public string? ProducerName { get; set; }
    public List<ItemVariantDto> Variants { get; set; } = new();
}

public sealed class ItemVariantDto
{
    public string Id { get; set; } = "";
    public string? Barcode { get; set; }
    public string? DisplayLabel { get; set; }
    public double SalePrice { get; set; }
    public double ListPrice { get; set; }
    public double PurchasePrice { get; set; }
}

public sealed class BarcodeLookupResult
{
    public bool Found { get; set; }
    public ItemDto? Item { get; set; }
    public string? ItemVariantId { get; set; }
}
