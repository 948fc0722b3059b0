/*
 * Read-only report shapes: a POS summary for a date range, with payment, VAT and top product rows,
 * and stock balances per item, variant and warehouse. The server fills them in through
 * GetPosReportRangeAsync and GetStockBalancesAsync.
 */
namespace BridaVex.Shared.Models;

/// <summary>Sales of a date range, as the API sums them (returns count negative).</summary>
public sealed class PosReportDto
{
    public double SalesTotal { get; set; }
    public int SalesCount { get; set; }
    public double CashTotal { get; set; }
    public double CardTotal { get; set; }
    public double Profit { get; set; }
    public List<PosReportPaymentRowDto> PaymentBreakdown { get; set; } = new();
    public List<PosReportVatRowDto> VatRows { get; set; } = new();
    public List<PosReportProductRowDto> TopProducts { get; set; } = new();
}

public sealed class PosReportPaymentRowDto
{
    public string Method { get; set; } = "";
    public double Amount { get; set; }
}

public sealed class PosReportVatRowDto
{
    public double Rate { get; set; }
    /// <summary>
    /// Base is the amount before tax and Tax the amount on it, one row per Rate.
    /// </summary>
    public double Base { get; set; }
    public double Tax { get; set; }
}

public sealed class PosReportProductRowDto
{
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public double Total { get; set; }
}

public sealed class WarehouseDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class StockBalanceDto
{
    /// <summary>
    /// All three references are nullable, so a row can come without item, variant or warehouse
    /// details, and readers must check for null.
    /// </summary>
    public ItemDto? Item { get; set; }
    public ItemVariantDto? ItemVariant { get; set; }
    public WarehouseDto? Warehouse { get; set; }
    public double Quantity { get; set; }
}
