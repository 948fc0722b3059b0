using System.Windows;

namespace BridaVex.Shared.Services;

/// <summary>Ends the process even when a foreground thread or a hung shutdown would keep it alive.</summary>
public static class AppProcessExit
{
    public static void ForceQuit(int delayMs)
    {
        Application.Current?.Shutdown();
        ScheduleKillAfterExit(delayMs);
    }

    public static void ScheduleKillAfterExit(int delayMs)
    {
        new Thread(() =>
        {
            Thread.Sleep(delayMs);
            Environment.Exit(0);
        }) { IsBackground = true }.Start();
    }
}
