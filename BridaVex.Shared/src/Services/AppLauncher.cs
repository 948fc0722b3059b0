/*
 * Runs the suite's other programs from this program's own folder. LaunchOrWarn checks that the
 * executable exists before starting it, and it reports both a missing file and a failed start in a
 * warning box rather than throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BridaVex.Shared.Services;

/// <summary>Starts another program of the suite from the folder this program runs from.</summary>
public static class AppLauncher
{
    /// <summary>
    /// The enum name is placed into the file name as it stands. For example, BridaVexApp.Erp
    /// resolves to BridaVex.Erp.exe inside AppContext.BaseDirectory.
    /// </summary>
    public static string ExecutablePath(BridaVexApp app) =>
        Path.Combine(AppContext.BaseDirectory, $"BridaVex.{app}.exe");

    public static void LaunchOrWarn(BridaVexApp app)
    {
        var path = ExecutablePath(app);
        if (!File.Exists(path))
        {
            MessageBox.Show($"BridaVex {app} bu bilgisayarda kurulu değil.\n\n{path}", "BridaVex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute hands the start to the Windows shell. Disposing the returned Process
            // only releases this side's handle, and the started program keeps running.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"BridaVex {app} başlatılamadı: {ex.Message}", "BridaVex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
