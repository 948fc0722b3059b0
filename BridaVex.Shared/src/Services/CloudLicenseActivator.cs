using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace BridaVex.Shared.Services;

public sealed class CloudLicenseResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Client of the cloud licence server (ClientSettings.LicenseCloudUrl).</summary>
public static class CloudLicenseActivator
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Hardware id of this machine, sent so the server can bind or look up the licence.</summary>
    public static string HardwareId() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}")))[..32];

    /// <summary>A null key asks the server for the licence already registered to this hardware.</summary>
    public static Task<CloudLicenseResult> ActivateAsync(string? licenseKey) =>
        PostAsync("/api/cloud/activate", new { licenseKey, hardwareId = HardwareId() });

    public static Task<CloudLicenseResult> RegisterDemoAsync(string email, string phone, string? company) =>
        PostAsync("/api/cloud/register-demo", new { email, phone, company, hardwareId = HardwareId() });

    private static async Task<CloudLicenseResult> PostAsync(string path, object body)
    {
        var baseUrl = SettingsService.Load().LicenseCloudUrl.TrimEnd('/');
        try
        {
            using var res = await Http.PostAsJsonAsync(baseUrl + path, body);
            var result = await res.Content.ReadFromJsonAsync<CloudLicenseResult>();
            return result ?? new CloudLicenseResult { Message = $"Lisans sunucusu: HTTP {(int)res.StatusCode}" };
        }
        catch (Exception ex)
        {
            return new CloudLicenseResult { Message = $"Lisans sunucusuna ulaşılamadı ({baseUrl}): {ex.Message}" };
        }
    }
}
