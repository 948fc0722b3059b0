namespace BridaVex.Shared.Models;

public enum DesignTemplateType
{
    Price,
    Shelf,
    ZReport,
    Receipt,
    Product
}

public enum DesignFieldKind
{
    Text,
    Barcode,
    Image,
    Rectangle,
    Ellipse,
    Line
}

public enum BarcodeSymbology
{
    Auto,
    Code128,
    Ean13,
    Qr
}

public enum DesignTextAlign
{
    Left,
    Center,
    Right
}

public enum DesignSizeUnit
{
    Mm,
    Cm,
    Px
}

public enum ComplianceProfile
{
    None,
    TradePrice,
    AgriculturalFood
}

/// <summary>A label design (.kpr file, catalog entry). Positions and sizes are in 96-DPI pixels.</summary>
public sealed class DesignTemplate
{
    public string Id { get; set; } = "";
    public DesignTemplateType Type { get; set; }
    public string Name { get; set; } = "";
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public ComplianceProfile ComplianceProfile { get; set; }
    public string? PrinterProfileId { get; set; }
    public List<DesignField> Fields { get; set; } = new();
}

public sealed class DesignField
{
    /// <summary>Data key ("item.name"); empty for free text, shapes and images.</summary>
    public string Key { get; set; } = "";
    public string? Label { get; set; }
    public string? StaticText { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Signed for lines, so the drawn direction is kept.</summary>
    public double Width { get; set; }
    public double Height { get; set; }
    public double FontSize { get; set; } = 14;
    public string? FontFamily { get; set; }
    public bool Bold { get; set; }
    public bool Visible { get; set; } = true;
    public DesignFieldKind Kind { get; set; }
    public BarcodeSymbology Symbology { get; set; }
    public string? ImagePath { get; set; }
    public double StrokeThickness { get; set; } = 1;
    /// <summary>"#RRGGBB".</summary>
    public string? StrokeColor { get; set; }
    public string? FillColor { get; set; }
    public DesignTextAlign TextAlign { get; set; }
    public double Rotation { get; set; }
    public int ZIndex { get; set; }
    public bool Responsive { get; set; }
}

/// <summary>One entry of the server's label template catalog.</summary>
public sealed class LabelTemplateInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DesignTemplateType Type { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One page of an item search.</summary>
public sealed class ItemPage
{
    public List<ItemDto> Items { get; set; } = new();
    public long TotalCount { get; set; }
}
