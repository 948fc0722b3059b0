/*
 * Holds one printer's settings, with defaults (png, 203 dpi, port 9100) matching those
 * PrintOptionsResolver substitutes for blank values.
 */
namespace BridaVex.LabelDesigner.Services;

public sealed class PrinterProfile
{
    /// <summary>
    /// Every new instance gets a random 8-hex-character id unless it is replaced.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "Yazıcı";
    public string DeviceName { get; set; } = "";
    /// <summary>fiscal | png | raw</summary>
    public string OutputMode { get; set; } = "png";
    public int PrintDpi { get; set; } = 203;
    public string RawHost { get; set; } = "";
    public int RawPort { get; set; } = 9100;

    public override string ToString()
        => string.IsNullOrWhiteSpace(Name) ? DeviceName : Name;
}
