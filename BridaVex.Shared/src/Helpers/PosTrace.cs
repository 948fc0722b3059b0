using System.IO;
using System.Text.Json;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.Helpers;

/// <summary>
/// Local trace log of POS sales (pos-trace.log beside the settings file). A stamp opens a trace,
/// Freeze closes it; writing never fails a sale.
/// </summary>
public static class PosTrace
{
    public static string? Current { get; private set; }

    public static string Stamp()
    {
        Current = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Random.Shared.Next(1000, 9999);
        return Current;
    }

    public static void Event(string name, object? data) =>
        Write($"{name} {(data as string ?? JsonSerializer.Serialize(data))}");

    public static void Freeze(string reason)
    {
        Write("FREEZE " + reason);
        Current = null;
    }

    private static void Write(string text)
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(SettingsService.FilePath)!, "pos-trace.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTime.Now:O} [{Current ?? "-"}] {text}{Environment.NewLine}");
        }
        catch
        {
            /* the trace is best-effort */
        }
    }
}
