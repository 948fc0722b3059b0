/*
 * Keeps a writable tree of .kpr label templates under the user's roaming application-data folder,
 * seeded from a read-only "design" folder beside the executable. EnsureStructure runs its setup
 * once per process. It creates the root, copies the whole bundled tree only if the user root has
 * no .kpr files, and copies top-level image assets. It then fills each template type's subfolder
 * with missing bundled files, or with a generated default if the folder is still empty. List seeds
 * through EnsureStructure before reading each file with Load. Save and Load share one set of JSON
 * options, and no copy step overwrites an existing user file.
 */
using System.IO;
using System.Text.Json;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.LabelDesigner.Services;

/// <summary>Kullanıcı profilindeki etiket şablon klasörü (salt okunur dağıtıma yazmaz).</summary>
public static class DesignFolderService
{
    /// <summary>
    /// Set only after EnsureStructure finishes; if Save or directory creation throws, it stays
    /// false and the next call runs the whole setup again.
    /// </summary>
    private static bool _structureReady;
    public static string BundledRoot => Path.Combine(AppContext.BaseDirectory, "design");

    /// <summary>Yazılabilir şablon kökü — C:\\Users\\…\\AppData\\Roaming\\BridaVex.LabelDesigner\\design</summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BridaVex.LabelDesigner", "design");

    /// <summary>
    /// The four named types map to fixed folder names; any other enum value uses its own name,
    /// lower-cased with the invariant culture.
    /// </summary>
    public static string FolderNameFor(DesignTemplateType type) => type switch
    {
        DesignTemplateType.Price => "barkod",
        DesignTemplateType.Shelf => "raf-etiketi",
        DesignTemplateType.ZReport => "gun-sonu",
        DesignTemplateType.Receipt => "musteri-fisi",
        _ => type.ToString().ToLowerInvariant()
    };

    public static string FolderFor(DesignTemplateType type) => Path.Combine(Root, FolderNameFor(type));

    /// <summary>
    /// Every branch returns the same name, so each type's default file is "varsayilan.kpr" inside
    /// that type's own folder.
    /// </summary>
    public static string DefaultFileNameFor(DesignTemplateType type) => type switch
    {
        DesignTemplateType.Price => "varsayilan.kpr",
        DesignTemplateType.Shelf => "varsayilan.kpr",
        DesignTemplateType.ZReport => "varsayilan.kpr",
        DesignTemplateType.Receipt => "varsayilan.kpr",
        _ => "varsayilan.kpr"
    };

    public static void EnsureStructure()
    {
        if (_structureReady)
            return;

        Directory.CreateDirectory(Root);
        // Must run before the per-type loop: it copies only while Root holds no .kpr at any depth,
        // and the loop's generated defaults would make that check skip migration for good.
        MigrateLegacyInstallFolderIfNeeded();
        // Runs even when migration was skipped, so image assets added to the bundle later still
        // reach the user folder; files already there are left alone.
        CopyBundledRootAssets();

        foreach (var type in Enum.GetValues<DesignTemplateType>())
        {
            var folder = FolderFor(type);
            Directory.CreateDirectory(folder);
            TryCopyBundledDefaults(type, folder);

            // A default is generated only if the folder is still empty after the bundled copy, so
            // a user who deleted every template gets a fresh default in the next process.
            if (Directory.GetFiles(folder, "*.kpr").Length == 0)
            {
                // The generated template goes through Save, which fills in a blank Id or Name
                // before writing.
                var template = TemplateStorageService.CreateDefault(type);
                var path = Path.Combine(folder, DefaultFileNameFor(type));
                Save(path, template);
            }
        }

        _structureReady = true;
    }

    /// <summary>Kurulum klasöründeki design/ klasörünü AppData/design altına kopyalar.</summary>
    private static void MigrateLegacyInstallFolderIfNeeded()
    {
        // Any .kpr anywhere under Root means the user already has templates, and nothing is merged
        // into them.
        if (HasAnyTemplates(Root))
            return;

        var bundled = BundledRoot;
        if (!Directory.Exists(bundled) || !HasAnyTemplates(bundled))
            return;

        // Failures are swallowed, so a partial copy keeps whatever was copied and the per-type
        // loop in EnsureStructure fills the remaining gaps.
        try
        {
            CopyTemplateTree(bundled, Root);
        }
        catch
        {
            /* yoksay */
        }
    }

    /// <summary>
    /// Returns true if at least one file was copied or the target already holds a .kpr; a failed
    /// copy of one file does not stop the others.
    /// </summary>
    private static bool TryCopyBundledDefaults(DesignTemplateType type, string targetFolder)
    {
        var source = Path.Combine(BundledRoot, FolderNameFor(type));
        if (!Directory.Exists(source))
            return false;

        var copied = false;
        foreach (var file in Directory.GetFiles(source, "*.kpr"))
        {
            var dest = Path.Combine(targetFolder, Path.GetFileName(file));
            // Skipping existing files keeps user edits, and File.Copy without overwrite would
            // otherwise throw.
            if (File.Exists(dest))
                continue;
            try
            {
                File.Copy(file, dest);
                copied = true;
            }
            catch
            {
                /* yoksay */
            }
        }

        return copied || Directory.GetFiles(targetFolder, "*.kpr").Length > 0;
    }

    private static bool HasAnyTemplates(string root)
        => Directory.Exists(root) && Directory.EnumerateFiles(root, "*.kpr", SearchOption.AllDirectories).Any();

    /// <summary>Kaynak ağaçtaki .kpr dosyalarını hedefe kopyalar (göreli yapı korunur).</summary>
    private static void CopyTemplateTree(string sourceRoot, string destRoot)
    {
        // Mirrors every source subdirectory first, including ones that hold no .kpr files.
        foreach (var folder in Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceRoot, folder);
            Directory.CreateDirectory(Path.Combine(destRoot, rel));
        }

        // Relative paths are kept at any depth, e.g. design/barkod/a.kpr in the bundle becomes
        // Root/barkod/a.kpr.
        foreach (var file in Directory.GetFiles(sourceRoot, "*.kpr", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceRoot, file);
            var dest = Path.Combine(destRoot, rel);
            var destDir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);
            // Unlike the other copy loops, an exception here is not caught locally and propagates
            // to the caller.
            if (!File.Exists(dest))
                File.Copy(file, dest);
        }

        CopyRootAssets(sourceRoot, destRoot);
    }

    private static void CopyBundledRootAssets()
    {
        if (!Directory.Exists(BundledRoot))
            return;
        CopyRootAssets(BundledRoot, Root);
    }

    /// <summary>Şablon kökü SVG/PNG varlıkları Görsel blokları için kullanıcı klasörüne kopyalanır.</summary>
    private static void CopyRootAssets(string sourceRoot, string destRoot)
    {
        if (!Directory.Exists(sourceRoot))
            return;

        Directory.CreateDirectory(destRoot);
        // Only files directly in the source root with these four extensions are copied; subfolders
        // are not searched.
        foreach (var pattern in new[] { "*.svg", "*.png", "*.jpg", "*.jpeg" })
        {
            foreach (var file in Directory.GetFiles(sourceRoot, pattern, SearchOption.TopDirectoryOnly))
            {
                var dest = Path.Combine(destRoot, Path.GetFileName(file));
                if (File.Exists(dest))
                    continue;
                try
                {
                    File.Copy(file, dest);
                }
                catch
                {
                    /* yoksay */
                }
            }
        }
    }

    /// <summary>Şablon listesi: dosya adı, gösterim adı, tam yol</summary>
    public static IReadOnlyList<(string FileName, string DisplayName, string FullPath)> List(DesignTemplateType type)
    {
        EnsureStructure();
        var list = new List<(string, string, string)>();
        var folder = FolderFor(type);
        if (!Directory.Exists(folder))
            return list;

        // All files sit in one folder, so sorting the full paths case-insensitively orders them by
        // file name.
        foreach (var path in Directory.GetFiles(folder, "*.kpr").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(path);
            var template = Load(path);
            // The display name is the template's Name when non-empty; otherwise, or when Load
            // returns null, the file name without its extension, e.g. "raf1.kpr" lists as "raf1".
            var display = template?.Name is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(fileName);
            list.Add((fileName, display, path));
        }

        return list;
    }

    /// <summary>
    /// Returns null for a missing file, a read or parse failure, or a file whose JSON is the
    /// literal null.
    /// </summary>
    public static DesignTemplate? Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<DesignTemplate>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mutates the passed template: a blank Id becomes the first 8 hex characters of a new GUID and
    /// a blank Name becomes the file name. Write errors propagate, unlike Load and Delete.
    /// </summary>
    public static void Save(string path, DesignTemplate template)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        if (string.IsNullOrWhiteSpace(template.Id))
            template.Id = Guid.NewGuid().ToString("N")[..8];
        if (string.IsNullOrWhiteSpace(template.Name))
            template.Name = Path.GetFileNameWithoutExtension(path);
        var json = JsonSerializer.Serialize(template, JsonOpts);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Returns false both when the file is absent and when deletion throws.
    /// </summary>
    public static bool Delete(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each invalid character becomes '_'. The result is trimmed, and null or blank input falls
    /// back to "etiket". ".kpr" is appended unless already present in any case. For example, "  a/b
    /// " becomes "a_b.kpr" and "   " becomes "etiket.kpr".
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? "etiket").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(clean))
            clean = "etiket";
        if (!clean.EndsWith(".kpr", StringComparison.OrdinalIgnoreCase))
            clean += ".kpr";
        return clean;
    }

    /// <summary>
    /// Enums are written as their names rather than numbers, so template files stay readable and
    /// Load must use these same options to read them back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
