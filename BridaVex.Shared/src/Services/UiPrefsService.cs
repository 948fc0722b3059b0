/*
 * Keeps two interface preferences in a JSON file next to the settings file. Every read reloads the
 * file, and every write loads, changes one preference and saves the whole object, so the other
 * preference is kept.
 */
using System.IO;
using System.Text.Json;

namespace BridaVex.Shared.Services;

/// <summary>Per-PC interface preferences: density and the visible fields of the item form.</summary>
public static class UiPrefsService
{
    private sealed class Prefs
    {
        public string Density { get; set; } = "comfortable";
        public Dictionary<string, bool> ItemFormFields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public static string FilePath => Path.Combine(Path.GetDirectoryName(SettingsService.FilePath)!, "ui-prefs.json");

    private static Prefs Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, yields the defaults:
            // comfortable density and every field visible.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new Prefs();
        }
        catch
        {
            /* defaults */
        }

        return new Prefs();
    }

    private static void Save(Prefs prefs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
    }

    /// <summary>
    /// Only the exact, case-sensitive text "compact" counts.
    /// </summary>
    public static bool IsCompact() => Load().Density == "compact";

    public static void SetDensity(string density)
    {
        var prefs = Load();
        prefs.Density = density;
        Save(prefs);
    }

    /// <summary>Fields are visible unless saved as hidden.</summary>
    public static bool IsItemFormFieldVisible(string key) => Load().ItemFormFields.GetValueOrDefault(key, true);

    /// <summary>An empty map resets every field to visible.</summary>
    public static void SaveItemFormFields(IReadOnlyDictionary<string, bool> map)
    {
        var prefs = Load();
        // The map replaces the saved one whole; keys that differ only in case make this copy
        // throw.
        prefs.ItemFormFields = new Dictionary<string, bool>(map, StringComparer.OrdinalIgnoreCase);
        Save(prefs);
    }
}
