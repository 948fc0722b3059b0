using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.Compliance;

/// <summary>Error sorts before Warning.</summary>
public enum ComplianceSeverity
{
    /// <summary>
    /// FormatSummary sorts by this enum's value, so Error must stay declared first.
    /// </summary>
    Error,
    Warning
}

public sealed class ComplianceIssue
{
    public ComplianceSeverity Severity { get; init; }
    public string Message { get; init; } = "";
    /// <summary>The data key the issue is about; set when adding that field would mend it.</summary>
    public string? FieldKey { get; init; }
    public string Code { get; init; } = "";
}

public sealed class ComplianceResult
{
    public List<ComplianceIssue> Issues { get; } = new();
    public IEnumerable<ComplianceIssue> Errors => Issues.Where(i => i.Severity == ComplianceSeverity.Error);
    public IEnumerable<ComplianceIssue> Warnings => Issues.Where(i => i.Severity == ComplianceSeverity.Warning);
    public bool HasErrors => Errors.Any();
    public bool HasWarnings => Warnings.Any();

    /// <summary>Errors first, one "• " line each, cut after maxLines with a count of the rest.</summary>
    public string FormatSummary(int maxLines)
    {
        // OrderBy is stable, so issues of the same severity keep the order they were added in.
        var lines = Issues.OrderBy(i => i.Severity)
            .Select(i => $"• {(i.Severity == ComplianceSeverity.Error ? "Hata" : "Uyarı")}: {i.Message}").ToList();
        // Example: five issues with maxLines 3 give three lines plus "… ve 2 madde daha". No
        // issues give an empty string.
        if (lines.Count <= maxLines)
            return string.Join("\n", lines);
        return string.Join("\n", lines.Take(maxLines)) + $"\n… ve {lines.Count - maxLines} madde daha";
    }
}

/// <summary>The data a compliance profile asks a label to show.</summary>
public static class ComplianceRuleSet
{
    /// <summary>Required keys (missing = error) and recommended keys (missing = warning) of a profile.</summary>
    public static (IReadOnlyList<string> Required, IReadOnlyList<string> Recommended) Rules(ComplianceProfile profile) => profile switch
    {
        ComplianceProfile.TradePrice => (
            ["item.name", "item.price", "item.unitPrice", "item.origin"],
            ["item.netContent", "item.barcode", "label.date"]),
        ComplianceProfile.AgriculturalFood => (
            ["item.name", "item.netContent", "item.ingredients", "item.allergens", "item.bestBefore", "item.origin",
                "company.name", "company.address"],
            ["item.storage", "item.nutrition", "company.regNo", "item.price", "item.barcode"]),
        _ => ([], [])
    };

    /// <summary>
    /// Also the name given to templates made by ComplianceTemplateFactory.
    /// </summary>
    public static string DisplayName(ComplianceProfile profile) => profile switch
    {
        ComplianceProfile.TradePrice => "Ticaret — Fiyat etiketi",
        ComplianceProfile.AgriculturalFood => "Tarım — Gıda etiketi",
        _ => "Yok"
    };

    /// <summary>
    /// Empty for a profile that has no rules.
    /// </summary>
    public static string SourceNote(ComplianceProfile profile) => profile switch
    {
        ComplianceProfile.TradePrice => "Kaynak: Fiyat Etiketi Yönetmeliği — ürün adı, satış fiyatı, birim fiyat ve üretim yeri.",
        ComplianceProfile.AgriculturalFood => "Kaynak: Türk Gıda Kodeksi Gıda Etiketleme ve Tüketicileri Bilgilendirme Yönetmeliği.",
        _ => ""
    };
}

public static class ComplianceValidator
{
    /// <summary>Each required key needs a visible field bound to it; each recommended key should have one.</summary>
    public static ComplianceResult ValidateTemplate(DesignTemplate template)
    {
        var result = new ComplianceResult();
        // A profile outside the rule switch has no keys, so the result stays empty.
        var (required, recommended) = ComplianceRuleSet.Rules(template.ComplianceProfile);
        foreach (var key in required.Where(k => !HasField(template, k)))
            result.Issues.Add(Missing(key, ComplianceSeverity.Error, "zorunlu alan şablonda yok"));
        foreach (var key in recommended.Where(k => !HasField(template, k)))
            result.Issues.Add(Missing(key, ComplianceSeverity.Warning, "önerilen alan şablonda yok"));
        return result;
    }

    /// <summary>The template checks, then the product's values of the fields the profile asks for.</summary>
    public static ComplianceResult ValidatePrint(DesignTemplate template, IReadOnlyDictionary<string, string> data, string productName)
    {
        var result = ValidateTemplate(template);
        var (required, recommended) = ComplianceRuleSet.Rules(template.ComplianceProfile);
        // Only keys that have a visible field are checked for a value, so a field ValidateTemplate
        // already reported missing is not reported again as empty.
        foreach (var key in required.Concat(recommended).Where(k => HasField(template, k)))
        {
            // A value of only whitespace counts as empty.
            if (data.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                continue;
            // FieldKey stays null here, because adding a field would not fill an empty value.
            result.Issues.Add(new ComplianceIssue
            {
                Severity = required.Contains(key) ? ComplianceSeverity.Error : ComplianceSeverity.Warning,
                Message = $"{productName}: {DesignDataKeys.LabelForKey(key)} değeri boş",
                Code = "EMPTY_VALUE"
            });
        }

        return result;
    }

    /// <summary>
    /// A hidden field counts as missing, and keys match regardless of case.
    /// </summary>
    private static bool HasField(DesignTemplate template, string key) =>
        template.Fields.Any(f => f.Visible && string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The code follows the severity: MISSING_REQUIRED for an error, MISSING_RECOMMENDED for a
    /// warning.
    /// </summary>
    private static ComplianceIssue Missing(string key, ComplianceSeverity severity, string what) => new()
    {
        Severity = severity,
        Message = $"{DesignDataKeys.LabelForKey(key)}: {what}",
        FieldKey = key,
        Code = severity == ComplianceSeverity.Error ? "MISSING_REQUIRED" : "MISSING_RECOMMENDED"
    };
}

/// <summary>A new template holding every field a profile asks for, stacked top to bottom.</summary>
public static class ComplianceTemplateFactory
{
    public static DesignTemplate Create(ComplianceProfile profile, DesignTemplateType type, double widthMm, double heightMm)
    {
        var (required, recommended) = ComplianceRuleSet.Rules(profile);
        // Required keys are stacked first, then the recommended ones.
        var tpl = TemplateStorageService.Stacked(type, ComplianceRuleSet.DisplayName(profile), widthMm, heightMm,
            required.Concat(recommended).ToList());
        // Stored on the template so that later validation reads the same rules it was built from.
        tpl.ComplianceProfile = profile;
        return tpl;
    }
}
