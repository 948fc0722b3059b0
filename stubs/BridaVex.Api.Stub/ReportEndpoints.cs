// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    private static readonly WarehouseDto MainWarehouse = new() { Id = "depo-1", Name = "Merkez depo" };

    /// <summary>Sums the sales documents of a range (drafts are no sales yet); returns are taken off the amounts.</summary>
    public static PosReportDto SalesReport(Store db, DateTime from, DateTime to)
    {
        var sales = db.Documents.Where(d => d.DocumentType == "SALES" && d.WorkflowStatus is not ("CANCELLED" or "DRAFT")
                                            && d.CreatedAt >= from && d.CreatedAt <= to).ToList();
        double Sign(DocumentDto d) => d.IsReturn ? -1 : 1;
        var lines = sales.SelectMany(d => d.Lines.Select(l => (Doc: d, Line: l))).ToList();
        double Net(DocumentLineDto l) => l.PriceIncludesVat == false ? l.LineTotal : l.LineTotal / (1 + l.TaxRate / 100);
        var payments = sales.SelectMany(d => d.Payments.Select(p => (Method: p.PaymentMethod.ToUpperInvariant(), Amount: Sign(d) * p.Amount)))
            .GroupBy(p => p.Method)
            .Select(g => new PosReportPaymentRowDto { Method = g.Key, Amount = Math.Round(g.Sum(p => p.Amount), 2) })
            .ToList();
        return new PosReportDto
        {
            SalesTotal = Math.Round(sales.Sum(d => Sign(d) * d.GrandTotal), 2),
            SalesCount = sales.Count,
            CashTotal = payments.Where(p => p.Method == "CASH").Sum(p => p.Amount),
            CardTotal = payments.Where(p => p.Method == "CARD").Sum(p => p.Amount),
            // A document discount comes off the grand total after VAT (Store.Recalculate), so it comes off the profit whole.
            Profit = Math.Round(lines.Sum(x => Sign(x.Doc) * (Net(x.Line) - x.Line.Quantity * (x.Line.Item?.Variants
                .FirstOrDefault(v => v.Id == x.Line.ItemVariantId)?.PurchasePrice ?? x.Line.Item?.Variants.FirstOrDefault()?.PurchasePrice ?? 0)))
                - sales.Sum(d => Sign(d) * d.Discount), 2),
            PaymentBreakdown = payments,
            VatRows = lines.GroupBy(x => x.Line.TaxRate).Select(g => new PosReportVatRowDto
            {
                Rate = g.Key,
                Base = Math.Round(g.Sum(x => Sign(x.Doc) * Net(x.Line)), 2),
                Tax = Math.Round(g.Sum(x => Sign(x.Doc) * (Net(x.Line) * g.Key / 100)), 2)
            }).ToList(),
            TopProducts = lines.GroupBy(x => x.Line.Item?.Name ?? x.Line.ItemId ?? "").Select(g => new PosReportProductRowDto
            {
                Name = g.Key,
                Quantity = g.Sum(x => Sign(x.Doc) * x.Line.Quantity),
                Total = Math.Round(g.Sum(x => Sign(x.Doc) * x.Line.LineTotal), 2)
            }).OrderByDescending(p => p.Total).Take(10).ToList()
        };
    }

    private static void MapReports(WebApplication app)
    {
        app.MapGet("/api/v1/reports/pos", (DateTime from, DateTime to, Store db) => SalesReport(db, from, to));
        app.MapGet("/api/v1/stock/balances", (int? take, Store db) =>
            db.Stock.Select(kv =>
                {
                    var ids = kv.Key.Split('|');
                    var item = db.FindItem(ids[0]);
                    return new StockBalanceDto
                    {
                        Item = item,
                        ItemVariant = item?.Variants.FirstOrDefault(v => v.Id == ids[1]),
                        Warehouse = MainWarehouse,
                        Quantity = Math.Round(kv.Value, 3)
                    };
                })
                .OrderBy(b => b.Item?.Name)
                .Take(take is > 0 ? take.Value : 200)
                .ToList());
    }
}
