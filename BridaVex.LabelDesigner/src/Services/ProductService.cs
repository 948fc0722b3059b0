/*
 * Reads products and categories for label printing through one static ApiClient, which is pointed
 * at ApiConfig.BaseUrl on every access. SearchAsync turns a page number and limit into skip/take
 * query values and maps each ItemDto to a ProductItem through FromItem. ToLabelData then turns a
 * ProductItem plus the company settings into the key-to-text dictionary that labels are filled
 * from. Category names are held in a static field until InvalidateCategoryCache clears it.
 */
using System.Globalization;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.LabelDesigner.Services;

/// <summary>Products for labels, read from the local API at ApiConfig.BaseUrl (no sign-in needed).</summary>
public static class ProductService
{
    /// <summary>
    /// The same instance is handed out through Client, including to TemplateCatalogStore.
    /// </summary>
    private static readonly ApiClient Api = new();
    private static List<string>? _categories;

    /// <summary>The shared client, pointed at the current ApiConfig.BaseUrl.</summary>
    internal static ApiClient Client
    {
        get
        {
            // Reconfigured on every get, so a BaseUrl changed at runtime applies to the next
            // request.
            Api.Configure(ApiConfig.BaseUrl, null);
            return Api;
        }
    }

    /// <summary>
    /// Never throws: an exception's message becomes the failure text. When the server answers but
    /// is not Ok, the database error is shown, or a fixed text if there is none.
    /// </summary>
    public static async Task<(bool Ok, string Message)> PingAsync()
    {
        try
        {
            var health = await Client.HealthAsync();
            return health.Ok
                ? (true, $"{ApiConfig.BaseUrl} bağlı")
                : (false, health.DatabaseError ?? "Sunucu hazır değil");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Only text and limit are set; the page stays at the options default and is raised to 1 below.
    /// </summary>
    public static Task<ProductSearchResult> SearchAsync(string? query, int limit) =>
        SearchAsync(new ProductSearchOptions { Query = query, Limit = limit });

    /// <summary>One page of products matching the text and category.</summary>
    public static async Task<ProductSearchResult> SearchAsync(ProductSearchOptions options)
    {
        // A limit of 0 or less becomes 500, and a page below 1 becomes 1.
        var limit = options.Limit > 0 ? options.Limit : 500;
        var page = Math.Max(1, options.Page);
        // Skip is (page - 1) * limit; for example page 3 with limit 100 gives skip=200&take=100.
        // Null query and category are sent as empty values.
        var found = await Client.GetAsync<ItemPage>(
            $"/api/v1/label/products?search={Uri.EscapeDataString(options.Query ?? "")}" +
            $"&category={Uri.EscapeDataString(options.CategoryId ?? "")}&skip={(page - 1) * limit}&take={limit}");
        // TotalPages rounds up: 250 items at limit 100 gives 3, and 0 items gives 0.
        return new ProductSearchResult
        {
            Items = found.Items.Select(FromItem).ToList(),
            TotalCount = found.TotalCount,
            Page = page,
            Limit = limit,
            TotalPages = (int)Math.Ceiling(found.TotalCount / (double)limit)
        };
    }

    /// <summary>Category names of the items, cached until the settings are saved.</summary>
    public static async Task<IReadOnlyList<string>> GetCategoriesAsync() =>
        _categories ??= await Client.GetAsync<List<string>>("/api/v1/label/categories");

    /// <summary>
    /// The next GetCategoriesAsync call fetches the list again. If a fetch throws, the field stays
    /// null and the following call retries.
    /// </summary>
    public static void InvalidateCategoryCache() => _categories = null;

    /// <summary>The label data of a product; company keys come from the given (else the saved) settings.</summary>
    public static Dictionary<string, string> ToLabelData(ProductItem product, AppSettings? settings)
    {
        // When settings is null, the store is read on each call; PrintView passes one loaded
        // instance for a whole batch.
        settings ??= AppSettingsStore.Load();
        // item.qr uses the barcode, or the stock code when the barcode is blank. label.date is
        // today's date written as day.month.year with dots, whatever the culture.
        return new Dictionary<string, string>
        {
            ["item.name"] = product.DisplayName,
            ["item.code"] = product.StockCode,
            ["item.barcode"] = product.Barcode,
            ["item.qr"] = string.IsNullOrWhiteSpace(product.Barcode) ? product.StockCode : product.Barcode,
            ["item.price"] = product.DisplayPrice,
            ["item.previousPrice"] = product.PreviousPrice,
            ["item.unitPrice"] = Shown(product.DisplayUnitPrice),
            ["item.unit"] = product.Unit,
            ["item.vat"] = product.DisplayVat,
            ["item.category"] = product.CategoryName,
            ["item.brand"] = product.BrandName,
            ["item.description"] = product.Description,
            ["item.origin"] = product.ProductOrigin,
            ["item.netContent"] = Shown(product.DisplayNetContent),
            ["item.ingredients"] = product.Ingredients,
            ["item.allergens"] = product.Allergens,
            ["item.bestBefore"] = product.BestBefore,
            ["item.expiryDate"] = product.ExpiryDate,
            ["item.storage"] = product.StorageConditions,
            ["item.nutrition"] = product.NutritionInfo,
            ["item.usage"] = product.UsageInstructions,
            ["item.alcohol"] = product.AlcoholByVolume,
            ["item.producer"] = product.ProducerName,
            ["company.name"] = settings.CompanyName,
            ["company.address"] = settings.OperatorAddress,
            ["company.regNo"] = settings.BusinessRegNo,
            ["label.date"] = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>"—" marks a missing value on screen; on a label it stays empty.</summary>
    private static string Shown(string value) => value == "—" ? "" : value;

    /// <summary>
    /// Only the first variant is used: it supplies the purchase price (0 without a variant) and the
    /// barcode when DisplayBarcode is null. CategoryId holds the category name, so the category
    /// filter in SearchAsync sends a name. Null text fields become "", so no label value is null,
    /// and Source keeps the DTO.
    /// </summary>
    private static ProductItem FromItem(ItemDto item)
    {
        var variant = item.Variants.FirstOrDefault();
        return new ProductItem
        {
            Id = item.Id,
            Name = item.Name,
            StockCode = item.Code,
            Description = item.Description ?? "",
            Price = item.DisplayPrice,
            Barcode = item.DisplayBarcode ?? variant?.Barcode ?? "",
            Unit = item.Unit,
            UnitCode = item.Unit.ToUpperInvariant(),
            PurchasePrice = variant?.PurchasePrice ?? 0,
            Vat = item.VatRate,
            CategoryId = item.CategoryName ?? "",
            CategoryName = item.CategoryName ?? "",
            BrandName = item.BrandName ?? "",
            ProductOrigin = item.ProductOrigin ?? "",
            ProductContent = item.ProductContent ?? "",
            NetQuantity = item.NetQuantity ?? "",
            Ingredients = item.Ingredients ?? "",
            Allergens = item.Allergens ?? "",
            BestBefore = item.BestBefore ?? "",
            ExpiryDate = item.ExpiryDate ?? "",
            StorageConditions = item.StorageConditions ?? "",
            NutritionInfo = item.NutritionInfo ?? "",
            AlcoholByVolume = item.AlcoholByVolume ?? "",
            UsageInstructions = item.UsageInstructions ?? "",
            PreviousPrice = item.PreviousPrice ?? "",
            ProducerName = item.ProducerName ?? "",
            Source = item
        };
    }
}
