namespace BridaVex.Shared.Services;

public static class ClientNetworkHelper
{
    public const string DefaultHost = "127.0.0.1";
    public const int DefaultPort = 3842;

    /// <summary>Host and port of an API address; missing or unreadable parts give the defaults.</summary>
    public static (string Host, int Port) ParseBaseUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return (DefaultHost, DefaultPort);
        if (!url.Contains("://"))
            url = "http://" + url.Trim();
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? (uri.Host, uri.IsDefaultPort ? DefaultPort : uri.Port)
            : (DefaultHost, DefaultPort);
    }

    public static string BuildBaseUrl(string host, int port) =>
        $"http://{(string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim())}:{port}";

    /// <summary>
    /// Uri.Host keeps the brackets on IPv6 addresses, which is why "[::1]" is checked as well as
    /// "::1".
    /// </summary>
    public static bool IsLocalHost(string host) =>
        host is "127.0.0.1" or "::1" or "[::1]" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
}
