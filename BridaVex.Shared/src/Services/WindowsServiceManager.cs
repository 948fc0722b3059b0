using System.ServiceProcess;

namespace BridaVex.Shared.Services;

/// <summary>The local Windows services (API and database) that the programs need on a server PC.</summary>
public static class WindowsServiceManager
{
    public static readonly string[] LocalServices = ["BridaVexDb", "BridaVexApi"];

    /// <summary>Starts, in the background, every installed local service that is stopped.</summary>
    public static void KickLocalServices()
    {
        if (!OperatingSystem.IsWindows())
            return;
        _ = Task.Run(() =>
        {
            foreach (var name in LocalServices)
            {
                try
                {
                    using var sc = new ServiceController(name);
                    if (sc.Status == ServiceControllerStatus.Stopped)
                        sc.Start();
                }
                catch
                {
                    /* not installed or no right to start it */
                }
            }
        });
    }
}
