/*
 * Loads and saves the client settings as indented JSON under the user's AppData\BridaVex folder.
 * Other services such as HeldCartStore place their files next to this path.
 */
using System.IO;
using System.Text.Json;
using BridaVex.Shared.Configuration;

namespace BridaVex.Shared.Services;

public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The path is settable, so the folder that held-carts.json goes into follows it.
    /// </summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BridaVex", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static ClientSettings Load()
    {
        try
        {
            // Any failure, whether a missing file or bad JSON, gives a fresh ClientSettings with
            // default values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new ClientSettings();
        }
        catch
        {
            /* defaults */
        }

        return new ClientSettings();
    }

    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOpts));
    }
}
