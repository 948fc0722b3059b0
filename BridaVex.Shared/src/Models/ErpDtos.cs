using System.Text.Json;

namespace BridaVex.Shared.Models;

public sealed class StockMovementRequest
{
    public string ItemId { get; set; } = "";
    public string? ItemVariantId { get; set; }
    public string? WarehouseId { get; set; }
    public double Quantity { get; set; }
    /// <summary>IN or OUT.</summary>
    public string MovementType { get; set; } = "IN";
    public string? Notes { get; set; }
}

/// <summary>An order or dispatch; Side is SALES or PURCHASE.</summary>
public sealed class TradeDocumentRequest
{
    public string Side { get; set; } = "SALES";
    public string? PartyId { get; set; }
    public string? Notes { get; set; }
    public string? DocumentNumber { get; set; }
    /// <summary>yyyy-MM-dd.</summary>
    public string Date { get; set; } = "";
    public bool AllowNegativeStock { get; set; }
    public List<TradeLineRequest> Lines { get; set; } = new();
}

/// <summary>A line of a trade or purchase document; prices are net of VAT.</summary>
public class TradeLineRequest
{
    public string ItemId { get; set; } = "";
    public string? ItemVariantId { get; set; }
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double UnitPrice { get; set; }
    public int TaxRate { get; set; }
    public double LineTotal { get; set; }
    public double DiscountPercent { get; set; }
}

public sealed class PurchaseLineRequest : TradeLineRequest;

public sealed class PurchaseDocumentRequest
{
    public string? PartyId { get; set; }
    public string? Notes { get; set; }
    public string? DocumentNumber { get; set; }
    public string Date { get; set; } = "";
    public bool UpdateStock { get; set; }
    public double GrandTotal { get; set; }
    public List<PurchaseLineRequest> Lines { get; set; } = new();
}

/// <summary>Target is DISPATCH or INVOICE.</summary>
public sealed class ConvertDocumentRequest
{
    public string Target { get; set; } = "";
    public bool OnAccount { get; set; }
    public bool AllowNegativeStock { get; set; }
}

public sealed class CancelDocumentRequest
{
    public bool AllowNegativeStock { get; set; }
}

public class UnitDefinitionRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>PIECE, WEIGHT, VOLUME, LENGTH or AREA.</summary>
    public string Kind { get; set; } = "PIECE";
    public int Decimals { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class UnitDefinitionDto : UnitDefinitionRequest
{
    public string Id { get; set; } = "";
}

/// <summary>A code and its label for a picker (unit kinds, fiscal kinds).</summary>
public sealed class UnitKindOption
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
}

public sealed class EdonusumSendRequest
{
    /// <summary>EFATURA or EARSIV; null lets the server choose.</summary>
    public string? ForceType { get; set; }
}

public sealed class EdonusumSendResult
{
    public string EdonusumType { get; set; } = "";
    public string InvoiceId { get; set; } = "";
    public string? Uuid { get; set; }
    public DocumentDto? Document { get; set; }
}

public sealed class EdonusumInboxPullRequest
{
    public bool CreateDocuments { get; set; }
}

public sealed class EdonusumInboxPullResult
{
    public int Fetched { get; set; }
    public int Created { get; set; }
    public int Skipped { get; set; }
}

/// <summary>An e-invoice provider account; ExtraConfig comes back as JSON text.</summary>
public sealed class InvoiceIntegratorConfigDto
{
    public string Id { get; set; } = "";
    public string Provider { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public string? ExtraConfig { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>ExtraConfig is sent as a JSON object.</summary>
public sealed class InvoiceIntegratorRequest
{
    public string Provider { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public object? ExtraConfig { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The company settings JSON, sent whole (the server keeps it as posted).</summary>
public sealed class CompanyUpdateRequest
{
    public JsonElement? Settings { get; set; }
}

/// <summary>The code series of the company and which series each kind of card takes its codes from.</summary>
public sealed class CodeSeriesState
{
    public List<CodeSeriesEntry> Series { get; set; } = new();
    /// <summary>Binding key (item, party…) to series id.</summary>
    public Dictionary<string, string> Bindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CodeSeriesEntry
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Prefix { get; set; } = "";
    public int Pad { get; set; } = 6;
    public int Next { get; set; } = 1;
}
