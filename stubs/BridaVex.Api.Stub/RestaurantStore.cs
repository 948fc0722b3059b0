// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public sealed partial class Store
{
    private List<RestaurantTableDto>? _tables;
    private List<PlatformOrderInboxDto>? _platformOrders;

    /// <summary>Stored tables never hold ActiveSession: it is looked up when tables are listed.</summary>
    public List<RestaurantTableDto> Tables => _tables ??= SeedList<RestaurantTableDto>("tables");
    public List<RestaurantSessionDto> RestaurantSessions { get; } = new();
    public List<ExternalPlatformDto> Platforms { get; } = new();
    public List<PlatformMappingDto> PlatformMappings { get; } = new();

    /// <summary>The marketplace orders of the seed (no marketplace is connected here).</summary>
    public List<PlatformOrderInboxDto> PlatformOrders => _platformOrders ??= SeedList<PlatformOrderInboxDto>("platformOrders")
        .Select(o =>
        {
            o.GrandTotal = Math.Round(o.Lines.Sum(l => l.Quantity * l.UnitPrice), 2);
            return o;
        }).ToList();

    /// <summary>Open, sent to the kitchen or ready: not yet closed or merged.</summary>
    public static bool IsActive(RestaurantSessionDto session) => session.Status is not ("CLOSED" or "MERGED");

    public RestaurantSessionDto? ActiveSessionOf(string tableId) =>
        RestaurantSessions.FirstOrDefault(s => IsActive(s) && s.Table?.Id == tableId);

    /// <summary>Prices include VAT, so the tab's total is the sum of its lines.</summary>
    public static RestaurantSessionDto Recalculate(RestaurantSessionDto session)
    {
        foreach (var line in session.Lines)
            line.LineTotal = Math.Round(line.Quantity * line.UnitPrice, 2);
        session.GrandTotal = Math.Round(session.Lines.Sum(l => l.LineTotal), 2);
        return session;
    }

    /// <summary>
    /// The item mapped to a marketplace product. An order names its marketplace (TRENDYOL), a platform
    /// its service type (TRENDYOL_YEMEK), so a platform serves the orders whose source starts its type.
    /// </summary>
    public ItemDto? MappedItem(string source, string externalProductId) =>
        FindItem(PlatformMappings.FirstOrDefault(m => m.ExternalItemId == externalProductId
            && Platforms.Any(p => p.Id == m.PlatformId && p.Type.StartsWith(source, StringComparison.OrdinalIgnoreCase)))?.ItemId);

    /// <summary>
    /// Stores the sale of a tab, paid in full. A receipt number is given only when the cash register has
    /// an active fiscal device to print it; a draft moves no stock and prints nothing.
    /// </summary>
    public DocumentDto AddRestaurantSale(RestaurantSessionDto tab, string paymentMethod, string? cashRegisterId, bool draft)
    {
        var register = CashRegisters.FirstOrDefault(c => c.Id == cashRegisterId);
        var doc = new DocumentDto
        {
            DocumentType = "SALES",
            WorkflowStatus = draft ? "DRAFT" : null,
            Notes = tab.Notes,
            FiscalReceiptNo = !draft && register?.FiscalDevice?.IsActive == true ? NextNumber("FIS") : null,
            Lines = tab.Lines.Select(l => new DocumentLineDto
            {
                ItemId = l.ItemId,
                ItemVariantId = FindItem(l.ItemId)?.Variants.FirstOrDefault()?.Id,
                Unit = l.Unit,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                TaxRate = l.TaxRate,
                PriceIncludesVat = true
            }).ToList(),
            Payments = [new DocumentPaymentDto { PaymentMethod = paymentMethod, Amount = tab.GrandTotal }]
        };
        return AddDocument(doc, moveStock: !draft);
    }
}
