namespace BridaVex.Shared.Configuration;

/// <summary>Per-PC client settings shared by every BridaVex program.</summary>
public sealed class ClientSettings
{
    /// <summary>
    /// Points at an API on this PC; SettingsViewModel swaps this local host for the PC's network
    /// address, which it shows for mobile devices.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:3842";
    public string? Token { get; set; }
    public string? Email { get; set; }
    /// <summary>Cloud licence server used when the local API cannot activate.</summary>
    public string LicenseCloudUrl { get; set; } = "https://lisans.example";
    public string CurrencyCode { get; set; } = "TRY";
    public bool PricesIncludeVat { get; set; } = true;
    public bool ScaleEnabled { get; set; }
    public string? ScaleDriverId { get; set; }
    public string? ScalePortName { get; set; }
    public int ScaleBaudRate { get; set; } = 9600;
    public bool ScalePollEnabled { get; set; }
    /// <summary>
    /// In milliseconds; 250 gives four reads a second.
    /// </summary>
    public int ScalePollIntervalMs { get; set; } = 250;
    public bool ScaleAutoAdd { get; set; }
    public string? LabelOutputMode { get; set; }
    public int LabelCopies { get; set; } = 1;
    public string? LabelRawHost { get; set; }
    /// <summary>
    /// 9100 is the usual port for raw TCP printing.
    /// </summary>
    public int LabelRawPort { get; set; } = 9100;
    public string? LabelPrinterName { get; set; }
    public bool AutoPrintCustomerReceipt { get; set; }
    public bool AllowNegativeStock { get; set; }
    public string PosTouchDensity { get; set; } = "medium";
    public double PosQuickButtonWidth { get; set; } = 124;
    public double PosQuickButtonHeight { get; set; } = 92;
    public double PosGroupPanelHeight { get; set; } = 120;
}
