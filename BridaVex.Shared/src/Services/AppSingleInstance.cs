using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BridaVex.Shared.Services;

/// <summary>
/// One running copy per program and user: the lock is an exclusively opened file, released when the
/// holder is disposed or the process ends.
/// </summary>
public sealed class AppSingleInstance : IDisposable
{
    private readonly FileStream _lock;

    private AppSingleInstance(FileStream lockFile) => _lock = lockFile;

    public static string LockFolder { get; set; } = Path.Combine(Path.GetTempPath(), "BridaVex");

    /// <summary>False when another copy holds the lock; that copy's window is brought forward.</summary>
    public static bool TryAcquire(BridaVexApp app, out AppSingleInstance? instance)
    {
        Directory.CreateDirectory(LockFolder);
        try
        {
            instance = new AppSingleInstance(new FileStream(Path.Combine(LockFolder, app + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            return true;
        }
        catch (IOException)
        {
            instance = null;
            BringOtherCopyForward();
            return false;
        }
    }

    private static void BringOtherCopyForward()
    {
        if (!OperatingSystem.IsWindows())
            return;
        using var self = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(self.ProcessName))
        {
            if (other.Id != self.Id && other.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindow(other.MainWindowHandle, 9 /* SW_RESTORE */);
                SetForegroundWindow(other.MainWindowHandle);
            }

            other.Dispose();
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public void Dispose() => _lock.Dispose();
}
