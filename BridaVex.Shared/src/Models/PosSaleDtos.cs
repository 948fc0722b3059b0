/*
 * Request and answer shapes for the POS checkout: a license check, a sale posted as
 * SaleCreateRequest or as the SaleRequest document, the fiscal step that may follow, cash register
 * shifts, quick button groups and the company record. Amounts and quantities are doubles, and ids
 * are strings that the ApiClient methods put, escaped, into their paths. Nullable members let a
 * missing field read as null rather than as a default value. Initialized lists and strings keep
 * their initial value when the JSON leaves them out.
 */
using System.Text.Json;

namespace BridaVex.Shared.Models;

/// <summary>Answer of GET /api/v1/licensing/has-license, checked before every POS sale.</summary>
public sealed class HasLicenseResponse
{
    /// <summary>
    /// This flag decides whether the sale may go ahead; Status and Message carry the server's
    /// reason and may be shown as they are.
    /// </summary>
    public bool HasLicense { get; set; }
    public string? Status { get; set; }
    public string Message { get; set; } = "";
}

public sealed class PaymentLine
{
    public string PaymentMethod { get; set; } = "";
    public double Amount { get; set; }
}

/// <summary>POS sale (POST /api/v1/sales).</summary>
public sealed class SaleCreateRequest
{
    public string? CashRegisterId { get; set; }
    public string? PartyId { get; set; }
    public string Identifier { get; set; } = "";
    public string ExternalRef { get; set; } = "";
    public string PosTrace { get; set; } = "";
    public bool IsReturn { get; set; }
    /// <summary>
    /// This flag applies to the whole request; each SaleLineDto also carries its own
    /// PriceIncludesVat, and both are sent.
    /// </summary>
    public bool LinePricesIncludeVat { get; set; }
    public string BridaVexSource { get; set; } = "";
    public bool OpenAccountDocument { get; set; }
    /// <summary>
    /// CashAmount and CardAmount hold the two fixed methods, while Payments, when not null, lists
    /// every split including these two.
    /// </summary>
    public double CashAmount { get; set; }
    public double CardAmount { get; set; }
    /// <summary>Every split by method code; methods other than CASH and CARD come only here.</summary>
    public List<PaymentLine>? Payments { get; set; }
    public double Discount { get; set; }
    public List<SaleLineDto> Lines { get; set; } = new();
}

public sealed class SaleLineDto
{
    public string ItemId { get; set; } = "";
    public string? ItemVariantId { get; set; }
    public string? Name { get; set; }
    public double UnitPrice { get; set; }
    public double Quantity { get; set; }
    public double TaxRate { get; set; }
    public string Unit { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public bool PriceIncludesVat { get; set; }
    /// <summary>
    /// A per-line discount sent next to the request-level Discount; both go to the server as given.
    /// </summary>
    public double DiscountPercent { get; set; }
}

public sealed class CreateSaleResponse
{
    public string DocumentId { get; set; } = "";
    public string? ReceiptNo { get; set; }
    /// <summary>PENDING while a fiscal device has to print the receipt.</summary>
    public string? FiscalStatus { get; set; }
    public string? FinalPaymentStatus { get; set; }
    public string? FiscalError { get; set; }
    public string? FiscalDeviceId { get; set; }
    public double TotalAmount { get; set; }
}

/// <summary>Sale document of the ERP invoice screen and of the POS second checkout path.</summary>
public sealed class SaleRequest
{
    public string? PartyId { get; set; }
    public string? Notes { get; set; }
    public string? OrderSource { get; set; }
    public string? CashRegisterId { get; set; }
    public string? ShiftId { get; set; }
    public bool IsReturn { get; set; }
    /// <summary>
    /// With DeferFiscal set, the fiscal step can run later through SendFiscalSaleAsync with the
    /// document id from the answer.
    /// </summary>
    public bool DeferFiscal { get; set; }
    public bool OnAccount { get; set; }
    public bool AllowNegativeStock { get; set; }
    public double Discount { get; set; }
    public List<PaymentLine>? Payments { get; set; }
    public List<SaleLineRequest> Lines { get; set; } = new();
}

public sealed class SaleLineRequest
{
    public string ItemId { get; set; } = "";
    public string? ItemVariantId { get; set; }
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double UnitPrice { get; set; }
    public double TaxRate { get; set; }
    /// <summary>
    /// The client sends LineTotal together with UnitPrice, Quantity and DiscountPercent, so the
    /// caller must keep the four consistent.
    /// </summary>
    public double LineTotal { get; set; }
    public bool PriceIncludesVat { get; set; }
    public double DiscountPercent { get; set; }
}

public sealed class FiscalSaleRequest
{
    public string? CashRegisterId { get; set; }
    public string? FiscalDeviceId { get; set; }
}

public sealed class FiscalSaleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Pending may come at the top level or inside FiscalData; both are nullable, so a field the
    /// server leaves out reads as null, not false.
    /// </summary>
    public bool? Pending { get; set; }
    public FiscalData? FiscalData { get; set; }
}

public sealed class FiscalData
{
    public bool? Pending { get; set; }
    public string? ReceiptNo { get; set; }
}

public sealed class ShiftDto
{
    public string Id { get; set; } = "";
    public string? CashRegisterId { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public double OpeningCash { get; set; }
    public double? ClosingCash { get; set; }
}

public sealed class ShiftRequest
{
    /// <summary>
    /// EnsureOpenShiftAsync fills only CashRegisterId and OpeningCash, so ClosingCash is sent as 0.
    /// CloseShiftAsync fills only ClosingCash, so CashRegisterId and OpeningCash are sent as null.
    /// </summary>
    public string? CashRegisterId { get; set; }
    public double? OpeningCash { get; set; }
    public double ClosingCash { get; set; }
}

public sealed class PosQuickButtonGroupDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public List<PosQuickButtonDto> Buttons { get; set; } = new();
}

/// <summary>A quick button; ItemId/ItemVariantId are what is stored and posted, Item/ItemVariant what is read.</summary>
public sealed class PosQuickButtonDto
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Spans default to 1, and this value stays when the JSON has no such property, since
    /// deserialization keeps initializer values.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    public string? ItemId { get; set; }
    public string? ItemVariantId { get; set; }
    public ItemDto? Item { get; set; }
    public ItemVariantDto? ItemVariant { get; set; }
}

public sealed class CompanyDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? TaxNumber { get; set; }
    /// <summary>Free JSON object: payment methods, scale and code-series sections.</summary>
    public JsonElement? Settings { get; set; }
}
