using System.IO;
using System.Text.Json;

namespace BridaVex.Shared.Services;

/// <summary>Per-PC client settings shared by every BridaVex program.</summary>
public sealed class ClientSettings
{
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
    public int ScalePollIntervalMs { get; set; } = 250;
    public bool ScaleAutoAdd { get; set; }
    public string? LabelOutputMode { get; set; }
    public int LabelCopies { get; set; } = 1;
    public string? LabelRawHost { get; set; }
    public int LabelRawPort { get; set; } = 9100;
    public string? LabelPrinterName { get; set; }
    public bool AutoPrintCustomerReceipt { get; set; }
    public bool AllowNegativeStock { get; set; }
    public string PosTouchDensity { get; set; } = "medium";
    public double PosQuickButtonWidth { get; set; }
    public double PosQuickButtonHeight { get; set; }
    public double PosGroupPanelHeight { get; set; } = 120;
}

public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BridaVex", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new ClientSettings();
        }
        catch
        {
            /* defaults */
        }

        return new ClientSettings();
    }

    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOpts));
    }
}
