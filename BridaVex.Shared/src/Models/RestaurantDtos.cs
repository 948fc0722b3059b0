namespace BridaVex.Shared.Models;

public sealed class RestaurantTableDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Area { get; set; }
    public int Seats { get; set; }
    /// <summary>The open tab of the table, if any.</summary>
    public RestaurantSessionDto? ActiveSession { get; set; }
}

/// <summary>A tab (adisyon): of a table, or of a marketplace order taken as a tab (no table).</summary>
public sealed class RestaurantSessionDto
{
    public string Id { get; set; } = "";
    public RestaurantTableDto? Table { get; set; }
    /// <summary>TABLE, or the marketplace of the order (TRENDYOL, YEMEKSEPETI, GETIRYEMEK).</summary>
    public string Source { get; set; } = "TABLE";
    /// <summary>OPEN, SENT_TO_KITCHEN, READY (all "ACTIVE"), then CLOSED or MERGED.</summary>
    public string Status { get; set; } = "OPEN";
    public int GuestCount { get; set; }
    public string? Notes { get; set; }
    public double GrandTotal { get; set; }
    public List<RestaurantSessionLineDto> Lines { get; set; } = new();
}

public sealed class RestaurantSessionLineDto
{
    public string Id { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Unit { get; set; } = "Adet";
    public double Quantity { get; set; }
    /// <summary>VAT included.</summary>
    public double UnitPrice { get; set; }
    public int TaxRate { get; set; }
    public double LineTotal { get; set; }
    public string? Note { get; set; }
    /// <summary>Null until the tab goes to the kitchen; then WAITING, PREPARING, READY.</summary>
    public string? KitchenStatus { get; set; }
}

/// <summary>A tab line waiting in the kitchen; Id is the line's id.</summary>
public sealed class KitchenQueueItemDto
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ItemName { get; set; } = "";
    public double Quantity { get; set; }
    public string? Note { get; set; }
    public string Status { get; set; } = "WAITING";
}

/// <summary>A marketplace order that was not taken in automatically.</summary>
public sealed class PlatformOrderInboxDto
{
    public string Id { get; set; } = "";
    /// <summary>TRENDYOL, YEMEKSEPETI or GETIRYEMEK.</summary>
    public string Source { get; set; } = "";
    public string ExternalOrderId { get; set; } = "";
    public string? CustomerName { get; set; }
    public string PaymentMethod { get; set; } = "CARD";
    public DateTime CreatedAt { get; set; }
    /// <summary>FAILED until taken in, then PROCESSED.</summary>
    public string Status { get; set; } = "FAILED";
    /// <summary>Why it failed, or what it became.</summary>
    public string? Message { get; set; }
    public double GrandTotal { get; set; }
    public List<PlatformOrderLineDto> Lines { get; set; } = new();
}

public sealed class PlatformOrderLineDto
{
    /// <summary>The marketplace's product id, matched through the platform's mappings.</summary>
    public string ExternalProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
}

public sealed class ExternalPlatformDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
}

public sealed class PlatformMappingDto
{
    public string Id { get; set; } = "";
    public string PlatformId { get; set; } = "";
    public string ExternalItemId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
}

public sealed class RestaurantTableRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Area { get; set; }
    public int Seats { get; set; }
}

public sealed class OpenRestaurantSessionRequest
{
    public string TableId { get; set; } = "";
    public int GuestCount { get; set; }
    public string? Notes { get; set; }
}

public sealed class RestaurantSessionLineRequest
{
    public string ItemId { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public int TaxRate { get; set; }
    public string Unit { get; set; } = "Adet";
    public string? Note { get; set; }
}

public sealed class UpdateRestaurantSessionLineRequest
{
    public double Quantity { get; set; }
    public string? Note { get; set; }
}

public sealed class RestaurantSessionStatusRequest
{
    public string Status { get; set; } = "";
}

public sealed class MoveRestaurantSessionRequest
{
    public string TableId { get; set; } = "";
}

public sealed class MergeRestaurantSessionRequest
{
    public string TargetSessionId { get; set; } = "";
}

public sealed class CloseRestaurantSessionRequest
{
    public string PaymentMethod { get; set; } = "CASH";
    public string? CashRegisterId { get; set; }
}

public sealed class KitchenLineStatusRequest
{
    public string Status { get; set; } = "";
}

public sealed class RetryPlatformOrderRequest
{
    /// <summary>SALE, SESSION or DRAFT.</summary>
    public string Mode { get; set; } = "SALE";
    public string? CashRegisterId { get; set; }
}

public sealed class ExternalPlatformRequest
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
}

public sealed class PlatformMappingRequest
{
    public string PlatformId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ExternalItemId { get; set; } = "";
}
