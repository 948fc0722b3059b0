/*
 * HTTP client for the local license API used by the desktop app, covering status reads,
 * hardware-id lookup, activation, demo registration, heal and validation. Each request carries an
 * X-Client-Type: desktop header and goes to the base URL set by Configure, which defaults to a
 * loopback address. GetAsync and PostAsync share one pattern: send the request, read the body as
 * text, then either throw on failure or deserialize. PostAsync adds handling so activation and
 * demo replies come back as objects even on error statuses. GetHardwareIdAsync and
 * HealLicenseAsync catch every error and return null instead.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVex.Licensing.Models;

namespace BridaVex.Licensing.Services;

/// <summary>Yerel lisans API istemcisi (127.0.0.1:PORT).</summary>
public sealed class LicenseApiClient : IDisposable
{
    /// <summary>
    /// One HttpClient serves all calls and is disposed with this client. The 45-second timeout
    /// applies to every request and reaches the caller as an exception.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private string _baseUrl = "http://127.0.0.1:3842";
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public void Configure(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<LicenseStatusDto> GetLicenseStatusAsync(CancellationToken ct = default)
    {
        return await GetAsync<LicenseStatusDto>("/api/license/status", ct);
    }

    public async Task<string?> GetHardwareIdAsync(CancellationToken ct = default)
    {
        try
        {
            // Parses the reply by hand instead of using GetAsync, so every failure becomes null
            // rather than an exception: a non-success status, bad JSON, a missing or non-string
            // hardwareId, or cancellation.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/license/hardware-id");
            req.Headers.TryAddWithoutValidation("X-Client-Type", "desktop");
            using var res = await _http.SendAsync(req, ct);
            var raw = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                return null;
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.TryGetProperty("hardwareId", out var hw) ? hw.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<LicenseActivateResponse> ActivateLicenseAsync(LicenseActivateRequest request, CancellationToken ct = default)
    {
        return await PostAsync<LicenseActivateResponse>("/api/license/activate", request, ct);
    }

    /// <summary>Lisanslıyken eksik benzersiz hw key kurtarma (desktop).</summary>
    public async Task<object?> HealLicenseAsync(CancellationToken ct = default)
    {
        try
        {
            // The reply is read as a raw JsonElement and boxed to object, so callers get the JSON
            // with no fixed shape; any error becomes null.
            return await PostAsync<JsonElement>("/api/license/heal", new { }, ct);
        }
        catch
        {
            return null;
        }
    }

    public async Task<LicenseActivateResponse> RegisterDemoAsync(DemoRegisterRequest request, CancellationToken ct = default)
    {
        return await PostAsync<LicenseActivateResponse>("/api/license/register-demo", request, ct);
    }

    /// <summary>licenseKey boşsa yalnız çekirdek (Doğan) devir kontrolü — lisans serverları kapalıyken de çalışır.</summary>
    public async Task<LicenseValidateResponse> ValidateLicenseAsync(string? licenseKey = null, CancellationToken ct = default)
    {
        // The anonymous object serializes as {"licenseKey": ...}, and a null key is sent as JSON
        // null.
        return await PostAsync<LicenseValidateResponse>(
            "/api/license/validate",
            new { licenseKey },
            ct);
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}{path}");
        req.Headers.TryAddWithoutValidation("X-Client-Type", "desktop");
        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // The exception message is the raw body when there is one, otherwise the HTTP reason
            // phrase.
            var msg = !string.IsNullOrWhiteSpace(raw) ? raw : res.ReasonPhrase ?? "API hatası";
            throw new HttpRequestException(msg);
        }

        // Bad JSON surfaces as JsonException, and a literal null body becomes
        // InvalidOperationException.
        var value = JsonSerializer.Deserialize<T>(raw, JsonOpts);
        if (value is null)
            throw new InvalidOperationException("Boş yanıt");
        return value;
    }

    private async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}{path}");
        req.Headers.TryAddWithoutValidation("X-Client-Type", "desktop");
        req.Content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts),
            Encoding.UTF8,
            "application/json");

        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);

        // Lisans API activate / demo: HTTP 403 ile hata gövdesi { success, message } döner
        if (typeof(T) == typeof(LicenseActivateResponse)
            || path.Contains("/activate", StringComparison.Ordinal)
            || path.Contains("/register-demo", StringComparison.Ordinal))
        {
            // Parsing happens before the status check, so a 403 carrying { success, message }
            // returns normally with Success false instead of throwing. Parse failures fall through
            // to the checks below.
            try
            {
                var parsed = JsonSerializer.Deserialize<T>(raw, JsonOpts);
                if (parsed is not null)
                    return parsed;
            }
            catch
            {
                /* parse edilemezse aşağıda fallback */
            }
        }

        if (!res.IsSuccessStatusCode)
        {
            try
            {
                // The result is returned only when T is LicenseActivateResponse; for any other
                // type the code falls through and throws.
                var act = JsonSerializer.Deserialize<LicenseActivateResponse>(raw, JsonOpts);
                if (act is not null && typeof(T) == typeof(LicenseActivateResponse))
                    return (T)(object)act;
            }
            catch
            {
            }

            // Long error bodies are cut to 400 characters plus an ellipsis, so a 1,000-character
            // error page becomes its first 400 characters followed by "…".
            var message = !string.IsNullOrWhiteSpace(raw) ? Truncate(raw, 400) : (res.ReasonPhrase ?? "API hatası");
            throw new HttpRequestException(message);
        }

        var value = JsonSerializer.Deserialize<T>(raw, JsonOpts);
        if (value is null)
            throw new InvalidOperationException("Boş yanıt");
        return value;
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// After disposal the shared HttpClient is gone, and further calls on this instance fail.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
