/*
 * Catalogues the data keys a label template can bind to, each with a label, a group and a sample,
 * and builds the key-to-value data a template is filled with. GroupsForType picks the groups a
 * template type may use, SampleFor turns them into a preview dictionary, and ValueFor decides what
 * one field prints from such a dictionary.
 */
namespace BridaVex.Shared.Models;

/// <summary>A data key a label field can bind to, with its Turkish label, group and a sample value.</summary>
public sealed record DesignDataKey(string Key, string Label, string Group, string Sample);

/// <summary>The data keys of label templates, grouped, and which template types offer each group.</summary>
public static class DesignDataKeys
{
    /// <summary>
    /// These group names are also the constant patterns in GroupOffered, so a key's Group must be
    /// exactly one of them for its case to match.
    /// </summary>
    private const string Item = "Ürün", Company = "İşletme", Label = "Etiket", Receipt = "Fiş", ZReport = "Gün sonu";

    /// <summary>
    /// Order here is the order keys show within each group; item.alcohol has an empty sample, so in
    /// a preview a field bound to it falls through ValueFor to its static text or prints nothing.
    /// </summary>
    public static readonly IReadOnlyList<DesignDataKey> All =
    [
        new("item.name", "Ürün adı", Item, "Beyaz peynir"),
        new("item.code", "Stok kodu", Item, "PEY001"),
        new("item.barcode", "Barkod", Item, "8690000000012"),
        new("item.price", "Satış fiyatı", Item, "320,00 ₺"),
        new("item.previousPrice", "Eski fiyat", Item, "350,00 ₺"),
        new("item.unitPrice", "Birim fiyat", Item, "320,00 ₺/kg"),
        new("item.unit", "Birim", Item, "Kg"),
        new("item.vat", "KDV %", Item, "1"),
        new("item.category", "Kategori", Item, "Süt ürünleri"),
        new("item.brand", "Marka", Item, "Örnek Mandıra"),
        new("item.description", "Açıklama", Item, "Tam yağlı inek peyniri"),
        new("item.origin", "Menşei / üretim yeri", Item, "Türkiye"),
        new("item.netContent", "Net miktar", Item, "1 kg"),
        new("item.ingredients", "İçindekiler", Item, "Pastörize inek sütü, tuz, maya"),
        new("item.allergens", "Alerjenler", Item, "Süt"),
        new("item.bestBefore", "Tavsiye edilen tüketim tarihi", Item, "31.12.2025"),
        new("item.expiryDate", "Son tüketim tarihi", Item, "31.12.2025"),
        new("item.storage", "Saklama koşulları", Item, "+4 °C altında saklayın"),
        new("item.nutrition", "Besin değerleri", Item, "100 g: 290 kcal"),
        new("item.usage", "Kullanım talimatı", Item, "Açıldıktan sonra 3 gün içinde tüketin"),
        new("item.alcohol", "Alkol oranı", Item, ""),
        new("item.producer", "Üretici", Item, "Örnek Gıda A.Ş."),
        new("item.qr", "Ürün QR", Item, "8690000000012"),
        new("item.scaleBarcode", "Terazi barkodu", Item, "2700001015000"),
        new("company.name", "Firma adı", Company, "Örnek Market"),
        new("company.address", "İşletmeci adresi", Company, "Atatürk Cad. No:1 Ankara"),
        new("company.regNo", "İşletme kayıt no", Company, "TR-06-K-000001"),
        new("label.date", "Etiket tarihi", Label, "01.01.2025"),
        new("receipt.no", "Fiş no", Receipt, "SAT-000001"),
        new("receipt.date", "Fiş tarihi", Receipt, "01.01.2025 10:30"),
        new("receipt.cashier", "Kasiyer", Receipt, "Kasiyer"),
        new("receipt.total", "Toplam", Receipt, "362,50 ₺"),
        new("receipt.qr", "Fiş QR", Receipt, "SAT-000001"),
        new("z.no", "Z no", ZReport, "0001"),
        new("z.date", "Z tarihi", ZReport, "01.01.2025"),
        new("z.receiptCount", "Fiş adedi", ZReport, "42"),
        new("z.salesTotal", "Satış toplamı", ZReport, "12.540,00 ₺"),
        new("z.cashTotal", "Nakit", ZReport, "4.210,00 ₺"),
        new("z.cardTotal", "Kart", ZReport, "8.330,00 ₺"),
    ];

    private static readonly HashSet<string> BarcodeKeys = new(StringComparer.OrdinalIgnoreCase)
        { "item.barcode", "item.qr", "item.scaleBarcode", "receipt.qr" };

    private static readonly HashSet<string> ResponsiveKeys = new(StringComparer.OrdinalIgnoreCase)
        { "item.name", "item.description", "item.ingredients", "item.allergens", "item.nutrition", "item.usage", "item.storage", "company.address" };

    /// <summary>
    /// A null key is looked up as the empty string, so it returns false instead of throwing;
    /// matching ignores case.
    /// </summary>
    public static bool IsBarcodeKey(string key) => BarcodeKeys.Contains(key ?? "");

    /// <summary>Keys whose value is an image file path end in ".image".</summary>
    public static bool IsImagePathKey(string key) => key?.EndsWith(".image", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Long texts that are shrunk to fit their box.</summary>
    public static bool PrefersResponsive(string key) => ResponsiveKeys.Contains(key ?? "");

    /// <summary>
    /// Falls back to the key itself when no entry matches, so unknown keys still show a label.
    /// </summary>
    public static string LabelForKey(string key) =>
        All.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase))?.Label ?? key;

    /// <summary>
    /// Groups come out in the order their first key appears in All: for Price that is Ürün, then
    /// İşletme, then Etiket.
    /// </summary>
    public static IEnumerable<IGrouping<string, DesignDataKey>> GroupsForType(DesignTemplateType type) =>
        All.Where(k => GroupOffered(k.Group, type)).GroupBy(k => k.Group);

    /// <summary>
    /// Any group other than Ürün, Fiş and Gün sonu is offered to every type, so a Receipt template
    /// gets company, label and receipt keys but no item keys.
    /// </summary>
    private static bool GroupOffered(string group, DesignTemplateType type) => group switch
    {
        Item => type is DesignTemplateType.Price or DesignTemplateType.Shelf or DesignTemplateType.Product,
        Receipt => type == DesignTemplateType.Receipt,
        ZReport => type == DesignTemplateType.ZReport,
        _ => true
    };
}

/// <summary>Builds the key → value data a template is filled with.</summary>
public static class LabelDataBuilder
{
    /// <summary>
    /// ToDictionary throws on a repeated key; the keys in All are distinct, so each offered key
    /// gives one entry.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SampleFor(DesignTemplateType type) =>
        DesignDataKeys.GroupsForType(type).SelectMany(g => g).ToDictionary(k => k.Key, k => k.Sample);

    /// <summary>
    /// What a field prints: the bound value, else its static text; a free-text field without text
    /// prints its label, a bound field without a value prints nothing.
    /// </summary>
    public static string ValueFor(DesignField field, IReadOnlyDictionary<string, string> data)
    {
        // A bound value counts only when it is not blank, so whitespace data falls back to the
        // static text.
        if (!string.IsNullOrWhiteSpace(field.Key) && data.TryGetValue(field.Key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        if (!string.IsNullOrWhiteSpace(field.StaticText))
            return field.StaticText;
        // A free-text field with Label "Fiyat" and no static text prints "Fiyat"; the same field
        // bound to item.price with no data prints "".
        return string.IsNullOrWhiteSpace(field.Key) ? field.Label ?? "" : "";
    }
}
