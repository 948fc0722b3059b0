using BridaVex.Shared.Services;

namespace BridaVex.LabelDesigner.Services;

public static class ApiConfig
{
    /// <summary>
    /// Resolved once at type load. Reload must be called after the settings change.
    /// </summary>
    public static string BaseUrl { get; private set; } = BuildBaseUrl();

    public static void Reload() => BaseUrl = BuildBaseUrl();

    private static string BuildBaseUrl()
    {
        // The BRIDAVEX_API_URL environment variable overrides the designer's own saved address, then
        // the shared settings, then the local default. A trailing slash is removed so paths can be
        // appended.
        var env = Environment.GetEnvironmentVariable("BRIDAVEX_API_URL");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim().TrimEnd('/');

        var own = AppSettingsStore.Load().ApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(own))
            return own.Trim().TrimEnd('/');

        var settings = SettingsService.Load();
        if (!string.IsNullOrWhiteSpace(settings.ApiBaseUrl))
            return settings.ApiBaseUrl.TrimEnd('/');

        return "http://127.0.0.1:3842";
    }
}
