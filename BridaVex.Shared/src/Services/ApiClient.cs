/*
 * A single HttpClient, base URL and bearer token are shared by every call in all parts of
 * ApiClient. Configure or LoginAsync sets the token, and SendAsync adds it to each request while
 * IsLoggedIn holds. SendAsync serializes the body with Web JSON defaults, reads the whole answer
 * as text, and on a non-success status throws ApiException with the text ErrorText finds. On
 * success it deserializes the text, or returns default for an empty body. LogoutAsync alone
 * bypasses SendAsync, so its failures never surface.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>
/// HTTP/JSON client of the local BridaVex API. Every non-success answer throws ApiException whose
/// Message is the server's text, since callers show ex.Message as their status.
/// </summary>
public sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names on the wire and case-insensitive matching on
    /// read, so PartyId travels as "partyId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A request that takes longer than 45 seconds is cancelled by HttpClient and throws, instead
    /// of hanging the caller.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private string? _token;

    public string BaseUrl { get; private set; } = "http://127.0.0.1:3842";
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(_token);

    public void Configure(string baseUrl, string? token)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _token = token;
    }

    public Task<T> GetAsync<T>(string path, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, ct);

    public Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Post, path, body, ct);

    public Task<ApiMessage> PostObjectAsync(string path, object? body) =>
        SendAsync<ApiMessage>(HttpMethod.Post, path, body, default);

    public Task<T> PutAsync<T>(string path, object? body) => SendAsync<T>(HttpMethod.Put, path, body, default);

    public Task DeleteAsync(string path) => SendAsync<JsonElement>(HttpMethod.Delete, path, null, default);

    public Task<HealthResult> HealthAsync() => GetAsync<HealthResult>("/health");

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        // If the login fails, PostAsync throws before this line, so any earlier token stays in
        // place.
        var res = await PostAsync<LoginResponse>("/api/v1/auth/login", new LoginRequest { Email = email, Password = password });
        _token = res.Token;
        return res;
    }

    /// <summary>The token is taken before the first await, since callers clear it right after.</summary>
    public async Task LogoutAsync()
    {
        var token = _token;
        if (string.IsNullOrWhiteSpace(token))
            return;
        try
        {
            // The request is built by hand with the captured token, so a cleared _token cannot
            // drop the header, and a failure status is not thrown.
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/auth/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var _ = await _http.SendAsync(req);
        }
        catch
        {
            /* the session expires on the server anyway */
        }
    }

    /// <summary>
    /// An empty anonymous object sends "{}" as the body, unlike a null body, which sends no
    /// content.
    /// </summary>
    public Task HeartbeatAsync() => PostObjectAsync("/api/v1/auth/heartbeat", new { });

    /// <summary>
    /// A null query is sent as an empty search term, not as the text "null".
    /// </summary>
    public Task<List<ItemDto>> SearchItemsAsync(string q, int take) =>
        GetAsync<List<ItemDto>>($"/api/v1/items?search={Uri.EscapeDataString(q ?? "")}&take={take}");

    public Task<BarcodeLookupResult> LookupItemByBarcodeAsync(string barcode) =>
        GetAsync<BarcodeLookupResult>("/api/v1/items/barcode/" + Uri.EscapeDataString(barcode));

    public Task<List<CashRegisterDto>> GetCashRegistersAsync(bool active) =>
        GetAsync<List<CashRegisterDto>>($"/api/v1/cash-registers?active={active}");

    public Task<List<FiscalDeviceDto>> GetFiscalDevicesAsync() =>
        GetAsync<List<FiscalDeviceDto>>("/api/v1/fiscal-devices");

    public Task<List<PartyDto>> GetPartiesAsync(string search) =>
        GetAsync<List<PartyDto>>("/api/v1/parties?search=" + Uri.EscapeDataString(search ?? ""));

    public Task<List<DocumentDto>> GetDocumentsAsync(string docType, int take) =>
        GetAsync<List<DocumentDto>>($"/api/v1/documents?type={Uri.EscapeDataString(docType)}&take={take}");

    public Task<DocumentDto> GetDocumentAsync(string id, CancellationToken ct = default) =>
        GetAsync<DocumentDto>("/api/v1/documents/" + Uri.EscapeDataString(id), ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        if (IsLoggedIn)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            req.Content = JsonContent.Create(body, body.GetType(), options: JsonOpts);
        using var res = await _http.SendAsync(req, ct);
        // The body is read before the status check, so the server's error text is there for the
        // exception.
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new ApiException(res.StatusCode, ErrorText(raw) ?? $"API hatası: HTTP {(int)res.StatusCode}", raw);
        if (string.IsNullOrWhiteSpace(raw))
            return default!;
        // A body of literal "null" deserializes to null for class types and throws here with "Boş
        // yanıt".
        return JsonSerializer.Deserialize<T>(raw, JsonOpts) ?? throw new ApiException(res.StatusCode, "Boş yanıt", raw);
    }

    /// <summary>The server answers errors as {"message": "..."}; anything else is shown as it is.</summary>
    private static string? ErrorText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        try
        {
            // Any body that fails to parse as JSON, such as an HTML error page, is caught below
            // and shown as text.
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
        }
        catch (JsonException)
        {
        }

        // Long raw bodies are cut to keep the status line short; for example, a 1000-character
        // page becomes its first 400 characters plus "…".
        return raw.Length > 400 ? raw[..400] + "…" : raw;
    }

    public void Dispose() => _http.Dispose();
}
