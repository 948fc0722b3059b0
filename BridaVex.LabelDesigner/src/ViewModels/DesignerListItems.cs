using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Runtime.CompilerServices;
using BridaVex.Shared.Compliance;
using BridaVex.Shared.Models;
namespace BridaVex.LabelDesigner.ViewModels;
/// <summary>Veri anahtarı seçenekleri: anahtar + insan okunur etiket + grup başlığı.</summary>
public sealed record DataKeyOption(string Key, string Label, string Group = "")
{
    /// <summary>
    /// Combo boxes and list boxes without a template call ToString, so the human-readable label is
    /// shown instead of the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record DataKeyGroup(string Name, List<DataKeyOption> Fields);

/// <summary>
/// Editör denetim listesindeki bir öğe.
/// </summary>
public sealed class ComplianceIssueItem
{
    /// <summary>
    /// Copies the issue's values once; later changes to the source issue do not reach this item.
    /// </summary>
    public ComplianceIssueItem(ComplianceIssue issue)
    {
        Severity = issue.Severity;
        Message = issue.Message;
        FieldKey = issue.FieldKey;
        Code = issue.Code;
    }

    public ComplianceSeverity Severity { get; }
    public string Message { get; }
    public string FieldKey { get; }
    public string Code { get; }

    public bool IsError => Severity == ComplianceSeverity.Error;
    /// <summary>
    /// Every severity other than Error shows as "Uyarı".
    /// </summary>
    public string SeverityLabel => IsError ? "Hata" : "Uyarı";
}

/// <summary>Dosya adı + başlık + tam yoldan oluşan etiket özeti.</summary>
public sealed class CatalogItem
{
    public CatalogItem(string fileName, string title, string fullPath)
    {
        FileName = fileName;
        // A blank or whitespace-only title falls back to "Adsız etiket", so list rows never show
        // empty text; FileName and FullPath are kept exactly as given.
        Title = string.IsNullOrWhiteSpace(title) ? "Adsız etiket" : title;
        FullPath = fullPath;
    }

    public string FileName { get; }
    public string Title { get; }
    public string FullPath { get; }
    /// <summary>ListBox'ın gösterdiği tek satırlık özet (başlık).</summary>
    public string DisplayName => Title;
    public override string ToString() => Title;
}

public sealed record TemplateTypeOption(DesignTemplateType Type, string Display)
{
    public override string ToString() => Display;
}

/// <summary>
/// Tasarımcı önizlemesi için genel örnek veri. Her <see cref="DesignTemplateType"/> için
/// örnek değerler üretir.
/// </summary>
public static class SampleData
{
    /// <summary>
    /// Delegates to LabelDataBuilder so previews and real label building share the same sample
    /// values.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(DesignTemplateType type)
        => LabelDataBuilder.SampleFor(type);
}
