// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

/// <summary>
/// In-memory data of the stand-in: the seed file, then whatever the clients post. Requests are
/// served one at a time (StubServer.Build), so nothing here needs a lock.
/// </summary>
public sealed partial class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, int> _numbers = new();

    public Store(string seedPath)
    {
        Seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        Items = SeedList<ItemDto>("items");
        CashRegisters = SeedList<CashRegisterDto>("cashRegisters");
        FiscalDevices = SeedList<FiscalDeviceDto>("fiscalDevices");
        foreach (var row in SeedList<JsonObject>("openingStock"))
        {
            var variantId = (string)row["itemVariantId"]!;
            var item = Items.First(i => i.Variants.Any(v => v.Id == variantId));
            Stock[StockKey(item.Id, variantId)] = (double)row["quantity"]!;
        }
    }

    public JsonObject Seed { get; }
    public List<ItemDto> Items { get; }
    public List<CashRegisterDto> CashRegisters { get; }
    public List<FiscalDeviceDto> FiscalDevices { get; }
    public List<PartyDto> Parties { get; } = new();
    public List<DocumentDto> Documents { get; } = new();
    /// <summary>Balance per item and variant ("itemId|variantId").</summary>
    public Dictionary<string, double> Stock { get; } = new();
    public HashSet<string> Tokens { get; } = new();

    public List<T> SeedList<T>(string name) => Seed[name]?.Deserialize<List<T>>(Json) ?? new List<T>();

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string StockKey(string itemId, string? variantId) => itemId + "|" + (variantId ?? "");

    public ItemDto? FindItem(string? id) => Items.FirstOrDefault(i => i.Id == id);

    public DocumentDto? FindDocument(string id) => Documents.FirstOrDefault(d => d.Id == id);

    /// <summary>Next number of a series, e.g. "SAT-000001".</summary>
    public string NextNumber(string prefix)
    {
        _numbers[prefix] = _numbers.GetValueOrDefault(prefix) + 1;
        return $"{prefix}-{_numbers[prefix]:D6}";
    }

    private static string PrefixFor(string documentType) => documentType switch
    {
        "SALES" => "SAT",
        "PURCHASE" => "ALS",
        "SALES_ORDER" => "SSP",
        "PURCHASE_ORDER" => "ASP",
        "SALES_DISPATCH" => "SIR",
        "PURCHASE_DISPATCH" => "AIR",
        _ => "BLG"
    };

    /// <summary>
    /// Stores a new document: numbers it (unless the client gave a number), computes line and
    /// document totals from the lines and payments, and moves stock when asked.
    /// </summary>
    public DocumentDto AddDocument(DocumentDto doc, bool moveStock)
    {
        doc.Id = NewId();
        if (string.IsNullOrWhiteSpace(doc.DocumentNumber))
            doc.DocumentNumber = NextNumber(PrefixFor(doc.DocumentType));
        doc.CreatedAt = DateTime.Now;
        doc.WorkflowStatus ??= "COMPLETED";
        foreach (var line in doc.Lines)
        {
            line.Id = NewId();
            line.Item ??= FindItem(line.ItemId);
            line.Unit ??= line.Item?.Unit;
        }

        Recalculate(doc);
        Documents.Add(doc);
        if (moveStock)
            MoveStock(doc, +1);
        return doc;
    }

    /// <summary>Line totals after discount; prices with VAT included are split into net and tax.</summary>
    public static void Recalculate(DocumentDto doc)
    {
        double net = 0, tax = 0;
        foreach (var line in doc.Lines)
        {
            line.LineTotal = Math.Round(line.Quantity * line.UnitPrice * (1 - line.DiscountPercent / 100), 2);
            var rate = line.TaxRate / 100;
            var lineNet = line.PriceIncludesVat == false ? line.LineTotal : line.LineTotal / (1 + rate);
            net += lineNet;
            tax += lineNet * rate;
        }

        doc.Subtotal = Math.Round(net, 2);
        doc.TaxTotal = Math.Round(tax, 2);
        doc.GrandTotal = Math.Round(net + tax - doc.Discount, 2);
        // Cash paid over the total is change handed back: the drawer keeps the cash net of it.
        var change = Math.Round(doc.Payments.Sum(p => p.Amount) - doc.GrandTotal, 2);
        foreach (var cash in doc.Payments.Where(p => p.PaymentMethod.Equals("CASH", StringComparison.OrdinalIgnoreCase) && change > 0))
        {
            var back = Math.Min(cash.Amount, change);
            cash.Amount = Math.Round(cash.Amount - back, 2);
            change -= back;
        }

        doc.PaidTotal = Math.Round(doc.Payments.Sum(p => p.Amount), 2);
        doc.RemainingTotal = Math.Round(doc.GrandTotal - doc.PaidTotal, 2);
        doc.PaymentStatus = doc.RemainingTotal <= 0.009 ? "PAID" : doc.PaidTotal > 0 ? "PARTIAL" : "UNPAID";
    }

    /// <summary>
    /// Sales and sales dispatches take stock out, purchases bring it in; a return turns that
    /// round. direction -1 undoes a document (cancel).
    /// </summary>
    public void MoveStock(DocumentDto doc, int direction)
    {
        var sign = doc.DocumentType.StartsWith("PURCHASE") ? 1 : -1;
        if (doc.IsReturn)
            sign = -sign;
        foreach (var line in doc.Lines.Where(l => l.ItemId != null))
        {
            var key = StockKey(line.ItemId!, line.ItemVariantId);
            Stock[key] = Stock.GetValueOrDefault(key) + sign * direction * line.Quantity;
        }
    }
}
