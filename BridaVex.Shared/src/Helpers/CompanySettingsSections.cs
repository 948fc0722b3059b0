using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Helpers;

/// <summary>Reads and replaces one section of the company settings JSON, keeping the others.</summary>
internal static class CompanySettingsJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static T? Read<T>(JsonElement? settings, string section) =>
        settings is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty(section, out var value)
                                                          && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<T>(Options)
            : default;

    public static JsonElement Merge(JsonElement? settings, string section, object value)
    {
        var obj = settings is { ValueKind: JsonValueKind.Object } s ? JsonObject.Create(s)! : new JsonObject();
        obj[section] = JsonSerializer.SerializeToNode(value, Options);
        return JsonSerializer.SerializeToElement(obj, Options);
    }
}

/// <summary>Barcodes printed by scales: prefixes such as "27,29" and whether they carry weight or price.</summary>
public sealed class ScaleBarcodeSettings
{
    public string Prefixes { get; set; } = "27,29";
    /// <summary>WEIGHT or PRICE.</summary>
    public string Mode { get; set; } = "WEIGHT";
}

/// <summary>The "scale" section of the company settings.</summary>
public static class CompanyScaleSettings
{
    private const string Section = "scale";

    public static ScaleBarcodeSettings Parse(JsonElement? companySettings) =>
        CompanySettingsJson.Read<ScaleBarcodeSettings>(companySettings, Section) ?? new ScaleBarcodeSettings();

    public static JsonElement Merge(JsonElement? settings, string prefixes, string mode) =>
        CompanySettingsJson.Merge(settings, Section, new ScaleBarcodeSettings { Prefixes = prefixes.Trim(), Mode = mode });
}

/// <summary>The "codeSeries" section: numbering series for new cards and which card takes which series.</summary>
public static class CompanyCodeSeriesSettings
{
    private const string Section = "codeSeries";

    /// <summary>The series every company has; they cannot be removed.</summary>
    public static IEnumerable<(string Id, string Label, string Prefix)> Defaults { get; } =
    [
        ("stk", "Stok kartı", "STK"),
        ("car", "Cari kart", "CAR")
    ];

    public static IEnumerable<string> BindingKeys { get; } = ["item", "party"];

    public static string BindingLabel(string key) => key switch
    {
        "item" => "Ürün kodu",
        "party" => "Cari kodu",
        _ => key
    };

    /// <summary>The stored series with the defaults added where missing; null settings give the defaults.</summary>
    public static CodeSeriesState Parse(JsonElement? companySettings)
    {
        var state = CompanySettingsJson.Read<CodeSeriesState>(companySettings, Section) ?? new CodeSeriesState();
        state.Series.RemoveAll(s => string.IsNullOrWhiteSpace(s.Id));
        foreach (var (id, label, prefix) in Defaults.Reverse())
            if (!state.Series.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)))
                state.Series.Insert(0, new CodeSeriesEntry { Id = id, Label = label, Prefix = prefix });
        state.Bindings = new Dictionary<string, string>(state.Bindings, StringComparer.OrdinalIgnoreCase);
        state.Bindings.TryAdd("item", "stk");
        state.Bindings.TryAdd("party", "car");
        return state;
    }

    public static JsonElement Merge(JsonElement? settings, CodeSeriesState state) =>
        CompanySettingsJson.Merge(settings, Section, state);
}

/// <summary>The optional fields of the item form; the weight ones follow the item and cannot be hidden.</summary>
public static class ItemFormFieldCatalog
{
    public static IEnumerable<(string Key, string Label, bool RequiresWeight)> All { get; } =
    [
        ("barcode", "Barkod", false),
        ("category", "Kategori", false),
        ("brand", "Marka", false),
        ("description", "Açıklama", false),
        ("purchasePrice", "Alış fiyatı", false),
        ("listPrice", "Liste fiyatı", false),
        ("variants", "Varyantlar", false),
        ("scalePlu", "Terazi PLU", true)
    ];
}
