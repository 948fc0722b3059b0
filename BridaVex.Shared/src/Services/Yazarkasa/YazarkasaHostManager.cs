using System.Diagnostics;
using System.IO;

namespace BridaVex.Shared.Services.Yazarkasa;

/// <summary>
/// Starts one local host process per active fiscal device (ÖKC) of the active cash registers. The
/// host program drives the device; where it is not installed nothing is started.
/// </summary>
public sealed class YazarkasaHostManager
{
    private readonly List<Process> _hosts = new();

    public static string HostPath => Path.Combine(AppContext.BaseDirectory, "BridaVex.YazarkasaHost.exe");

    public async Task EnsureStartedAsync(ApiClient api)
    {
        if (_hosts.Any(h => !h.HasExited) || !File.Exists(HostPath))
            return;
        foreach (var register in await api.GetCashRegistersAsync(active: true))
        {
            if (register.FiscalDevice is not { IsActive: true } device)
                continue;
            var p = Process.Start(new ProcessStartInfo(HostPath, $"--device {device.Id} --api {api.BaseUrl}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (p != null)
                _hosts.Add(p);
        }
    }

    public void StopAll()
    {
        foreach (var p in _hosts)
        {
            try
            {
                if (!p.HasExited)
                    p.Kill(true);
            }
            catch
            {
                /* already gone */
            }

            p.Dispose();
        }

        _hosts.Clear();
    }
}
