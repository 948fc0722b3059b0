using System.Windows;

namespace BridaVex.Shared.Services;

public static class AppBootstrap
{
    /// <summary>
    /// Waits for the API to answer its health check; on a server PC the local services are kicked
    /// once more meanwhile. Throws with the reason when it stays down.
    /// </summary>
    public static async Task EnsureApiOnStartupAsync(Window owner)
    {
        var settings = SettingsService.Load();
        using var api = new ApiClient();
        api.Configure(settings.ApiBaseUrl, null);
        Exception? last = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var health = await api.HealthAsync();
                if (health.Ok)
                    return;
                last = new InvalidOperationException("Veritabanı: " + (health.DatabaseError ?? health.DatabaseStatus ?? "hazır değil"));
            }
            catch (Exception ex)
            {
                last = ex;
            }

            if (attempt == 0 && !InstallComponents.IsTerminalRole(settings.ApiBaseUrl))
                WindowsServiceManager.KickLocalServices();
            await Task.Delay(2000);
        }

        throw new InvalidOperationException($"API yanıt vermiyor ({settings.ApiBaseUrl}): {last?.Message}");
    }
}
