// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

/// <summary>Back-office data: units, e-invoice accounts and how trade documents were derived.</summary>
public sealed partial class Store
{
    public List<UnitDefinitionDto> Units { get; } = new();
    public List<InvoiceIntegratorConfigDto> Integrators { get; } = new();
    /// <summary>Document id to the order or dispatch it was converted from.</summary>
    public Dictionary<string, string> DerivedFrom { get; } = new();
    /// <summary>Invoices that did not move stock (bought without it, or invoicing a dispatch); orders never do.</summary>
    public HashSet<string> NoStockDocuments { get; } = new();

    public PartyDto? FindParty(string? id) => Parties.FirstOrDefault(p => p.Id == id);

    public bool MovedStock(DocumentDto doc) => !doc.DocumentType.EndsWith("_ORDER") && !NoStockDocuments.Contains(doc.Id);

    /// <summary>The name of the first item whose balance moving the document would take below zero.</summary>
    public string? StockShortage(DocumentDto doc, int direction)
    {
        var sign = (doc.DocumentType.StartsWith("PURCHASE") ? 1 : -1) * (doc.IsReturn ? -1 : 1) * direction;
        return doc.Lines.Where(l => l.ItemId != null)
            .GroupBy(l => StockKey(l.ItemId!, l.ItemVariantId))
            .Where(g => Stock.GetValueOrDefault(g.Key) + sign * g.Sum(l => l.Quantity) < -0.0001)
            .Select(g => g.First().Item?.Name ?? g.Key)
            .FirstOrDefault();
    }

    /// <summary>What is left of an order or dispatch after the live documents converted from it.</summary>
    public List<DocumentLineDto> RemainingLines(DocumentDto source)
    {
        var taken = Documents.Where(d => DerivedFrom.GetValueOrDefault(d.Id) == source.Id && d.WorkflowStatus != "CANCELLED")
            .SelectMany(d => d.Lines)
            .GroupBy(l => StockKey(l.ItemId ?? "", l.ItemVariantId))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var rest = new List<DocumentLineDto>();
        foreach (var line in source.Lines)
        {
            var key = StockKey(line.ItemId ?? "", line.ItemVariantId);
            var used = Math.Min(taken.GetValueOrDefault(key), line.Quantity);
            taken[key] = taken.GetValueOrDefault(key) - used;
            if (line.Quantity - used > 0)
                rest.Add(new DocumentLineDto
                {
                    ItemId = line.ItemId, ItemVariantId = line.ItemVariantId, Item = line.Item, Unit = line.Unit,
                    Quantity = line.Quantity - used, UnitPrice = line.UnitPrice, TaxRate = line.TaxRate,
                    PriceIncludesVat = line.PriceIncludesVat, DiscountPercent = line.DiscountPercent
                });
        }

        return rest;
    }

    /// <summary>The active account of the e-invoice provider, the last saved first.</summary>
    public InvoiceIntegratorConfigDto? ActiveIntegrator() => Integrators.LastOrDefault(i => i.IsActive);

    public static string ExtraValue(InvoiceIntegratorConfigDto account, string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(account.ExtraConfig))
            return fallback;
        using var doc = JsonDocument.Parse(account.ExtraConfig);
        return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s
            ? s
            : fallback;
    }

    /// <summary>A GİB invoice number: series, year and a 9-digit counter, e.g. EFN2025000000001.</summary>
    public string NextInvoiceId(string series)
    {
        var key = series + DateTime.Now.Year;
        _numbers[key] = _numbers.GetValueOrDefault(key) + 1;
        return $"{key}{_numbers[key]:D9}";
    }
}
