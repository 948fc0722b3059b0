namespace BridaVex.Shared.Services;

public static class InstallComponents
{
    /// <summary>
    /// A terminal is a PC whose API runs on another machine, so it starts no local services. A null
    /// address means the one in the settings.
    /// </summary>
    public static bool IsTerminalRole(string? apiBaseUrl) =>
        !ClientNetworkHelper.IsLocalHost(ClientNetworkHelper.ParseBaseUrl(apiBaseUrl ?? SettingsService.Load().ApiBaseUrl).Host);
}
