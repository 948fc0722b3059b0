/*
 * Holds the label designer's saved preferences as a plain mutable object that AppSettingsStore
 * writes to and reads from JSON. Any property missing from the file keeps the default set here.
 */
namespace BridaVex.LabelDesigner.Services;

public sealed class AppSettings
{
    /// <summary>
    /// An empty value makes ApiConfig skip this setting and use the shared settings, then the local
    /// address.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "";
    public string LastTemplateId { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string OutputMode { get; set; } = "png";
    public int PrintDpi { get; set; } = 203;
    public string RawHost { get; set; } = "";
    public int RawPort { get; set; } = 9100;
    public List<PrinterProfile> Printers { get; set; } = [];
    public string DefaultPrinterId { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string OperatorAddress { get; set; } = "";
    public string BusinessRegNo { get; set; } = "";
}
