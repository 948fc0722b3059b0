using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVex.Shared.Helpers;

/// <summary>A payment method of the company; FiscalKind (CASH, CARD, MEAL_CARD) is how the fiscal device books it.</summary>
public sealed class PosPaymentMethodOption
{
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public string FiscalKind { get; set; } = "CASH";
    public bool Enabled { get; set; } = true;
    public int Sort { get; set; }
    public bool IsSystem { get; set; }
}

/// <summary>The "paymentMethods" section of the company settings JSON.</summary>
public static class CompanyPaymentMethods
{
    private const string Section = "paymentMethods";
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private static PosPaymentMethodOption[] SystemMethods() =>
    [
        new() { Code = "CASH", Label = "Nakit", FiscalKind = "CASH", Sort = 1, IsSystem = true },
        new() { Code = "CARD", Label = "Kart", FiscalKind = "CARD", Sort = 2, IsSystem = true }
    ];

    /// <summary>The stored methods in their order; cash and card are always there.</summary>
    public static IEnumerable<PosPaymentMethodOption> Parse(JsonElement? companySettings)
    {
        var list = new List<PosPaymentMethodOption>();
        if (companySettings is { ValueKind: JsonValueKind.Object } s
            && s.TryGetProperty(Section, out var arr) && arr.ValueKind == JsonValueKind.Array)
            list = arr.Deserialize<List<PosPaymentMethodOption>>(JsonOpts) ?? list;
        list.RemoveAll(m => string.IsNullOrWhiteSpace(m.Code));
        foreach (var sys in SystemMethods())
            if (!list.Any(m => string.Equals(m.Code, sys.Code, StringComparison.OrdinalIgnoreCase)))
                list.Add(sys);
        return list.OrderBy(m => m.Sort).ToList();
    }

    /// <summary>The settings with their payment-method section replaced; other sections are kept.</summary>
    public static JsonElement Merge(JsonElement? settings, IEnumerable<PosPaymentMethodOption> methods)
    {
        var obj = settings is { ValueKind: JsonValueKind.Object } s ? JsonObject.Create(s)! : new JsonObject();
        obj[Section] = JsonSerializer.SerializeToNode(methods.ToList(), JsonOpts);
        return JsonSerializer.SerializeToElement(obj, JsonOpts);
    }

    /// <summary>A code from a label: "Yemek Kartı" gives "yemek-karti".</summary>
    public static string SlugFromLabel(string label)
    {
        var sb = new StringBuilder();
        foreach (var c in label.Trim().Replace('ı', 'i').Replace('İ', 'i').Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }

        var slug = sb.ToString().Trim('-');
        return slug.Length > 0 ? slug : "yontem";
    }

    /// <summary>How the method is booked: the company's fiscal kind, else CASH for cash and CARD for anything else.</summary>
    public static string FiscalKindFor(string? methodCode, JsonElement? companySettings)
    {
        var method = Parse(companySettings).FirstOrDefault(m => string.Equals(m.Code, methodCode, StringComparison.OrdinalIgnoreCase));
        return method?.FiscalKind.ToUpperInvariant() ?? (string.Equals(methodCode, "CASH", StringComparison.OrdinalIgnoreCase) ? "CASH" : "CARD");
    }
}
