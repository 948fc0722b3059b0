/*
 * A sales, purchase, order or dispatch document as the API returns it: header data, optional party
 * and e-document fields, the money totals, its lines and its payments. The two lists start empty,
 * so a reply that omits them gives empty lists rather than null.
 */
namespace BridaVex.Shared.Models;

public sealed class DocumentDto
{
    public string Id { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    /// <summary>SALES, PURCHASE, SALES_ORDER, PURCHASE_ORDER, SALES_DISPATCH, PURCHASE_DISPATCH.</summary>
    public string DocumentType { get; set; } = "SALES";
    public DateTime CreatedAt { get; set; }
    public string? WorkflowStatus { get; set; }
    public string? PaymentStatus { get; set; }
    public string? FiscalReceiptNo { get; set; }
    public string? EdonusumType { get; set; }
    public string? EdonusumStatus { get; set; }
    public string? GibUuid { get; set; }
    public string? GibEnvelopeId { get; set; }
    public DateTime? SentAt { get; set; }
    public PartyDto? Party { get; set; }
    public string? Notes { get; set; }
    public bool IsReturn { get; set; }
    /// <summary>
    /// Amounts are doubles taken from the reply as given; nothing here recomputes GrandTotal or
    /// RemainingTotal from the lines or payments.
    /// </summary>
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double TaxTotal { get; set; }
    public double GrandTotal { get; set; }
    public double PaidTotal { get; set; }
    public double RemainingTotal { get; set; }
    public List<DocumentLineDto> Lines { get; set; } = new();
    public List<DocumentPaymentDto> Payments { get; set; } = new();
}

public sealed class DocumentLineDto
{
    public string Id { get; set; } = "";
    public string? ItemId { get; set; }
    public string? ItemVariantId { get; set; }
    public ItemDto? Item { get; set; }
    public string? Unit { get; set; }
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double TaxRate { get; set; }
    /// <summary>
    /// Nullable, so a reply that omits the flag leaves it null rather than false.
    /// </summary>
    public bool? PriceIncludesVat { get; set; }
    public double DiscountPercent { get; set; }
    public double LineTotal { get; set; }
}

public sealed class DocumentPaymentDto
{
    public string PaymentMethod { get; set; } = "";
    public double Amount { get; set; }
}
