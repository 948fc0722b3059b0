/*
 * Loads and saves the designer's AppSettings as indented JSON in the user's application data
 * folder, and keeps one cached instance so that every Load after the first returns the same
 * object. Save runs the settings through PrintOptionsResolver and writes the file. It then makes
 * that instance the cache, rebuilds ApiConfig's address and invalidates ProductService's category
 * cache. Reload only drops the cache, so the next Load reads the file again.
 */
using System.IO;
using System.Text.Json;

namespace BridaVex.LabelDesigner.Services;

public static class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private static AppSettings? _cached;

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BridaVex.LabelDesigner",
        "settings.json");

    public static AppSettings Load()
    {
        if (_cached != null)
            return _cached;
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A file holding only the JSON literal null deserializes to null, so it falls back
                // to defaults.
                _cached = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                PrintOptionsResolver.EnsureMigrated(_cached);
                return _cached;
            }
        }
        catch
        {
            /* ignore */
        }

        // A missing, unreadable or malformed file ends here without throwing. The file on disk
        // stays as it is until the next Save overwrites it.
        _cached = new AppSettings();
        PrintOptionsResolver.EnsureMigrated(_cached);
        return _cached;
    }

    public static void Save(AppSettings settings)
    {
        PrintOptionsResolver.EnsureMigrated(settings);
        PrintOptionsResolver.SyncLegacyFields(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOpts));
        _cached = settings;
        ApiConfig.Reload();
        ProductService.InvalidateCategoryCache();
    }

    public static void Reload() => _cached = null;
}
