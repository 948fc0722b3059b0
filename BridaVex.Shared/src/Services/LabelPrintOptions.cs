namespace BridaVex.Shared.Services;

public sealed class LabelPrintOptions
{
    public int Copies { get; set; } = 1;
    public bool ShowDialog { get; set; } = true;
    /// <summary>Windows print queue for driver printing; null = the default printer.</summary>
    public string? PrinterName { get; set; }
    /// <summary>png/gdi/fiscal (driver), raw/zpl and tspl (TCP to RawHost:RawPort), file-zpl, file-tspl.</summary>
    public string OutputMode { get; set; } = "png";
    public int PrintDpi { get; set; } = 203;
    public string? RawHost { get; set; }
    public int RawPort { get; set; } = 9100;
}
