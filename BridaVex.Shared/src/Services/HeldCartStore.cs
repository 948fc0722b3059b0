/*
 * Persists carts put on hold at this till as one JSON array in held-carts.json, next to the
 * settings file. Save and Delete each read the whole list through List, change it, and rewrite the
 * entire file, so the file is the only shared state.
 */
using System.IO;
using System.Text.Json;

namespace BridaVex.Shared.Services;

public sealed class HeldCartSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PartyId { get; set; }
    public string? PartyTitle { get; set; }
    public double DocumentDiscount { get; set; }
    public bool IsReturn { get; set; }
    public DateTime SavedAt { get; set; }
    public List<HeldCartLine> Lines { get; set; } = new();
}

public sealed class HeldCartLine
{
    public string ItemId { get; set; } = "";
    public string ItemVariantId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DisplayNameOverride { get; set; }
    public bool IsFreeSale { get; set; }
    public string Code { get; set; } = "";
    public string Unit { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public bool SellByWeight { get; set; }
    public string? Barcode { get; set; }
    public double UnitPrice { get; set; }
    public double TaxRate { get; set; }
    public bool PriceIncludesVat { get; set; }
    public double Quantity { get; set; }
    public double DiscountPercent { get; set; }
}

/// <summary>Carts put on hold at this till, kept in held-carts.json beside the settings file.</summary>
public static class HeldCartStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The folder follows SettingsService.FilePath, so changing that path also moves the held
    /// carts.
    /// </summary>
    private static string FilePath => Path.Combine(Path.GetDirectoryName(SettingsService.FilePath)!, "held-carts.json");

    /// <summary>Newest first; a missing or unreadable file gives none.</summary>
    public static IReadOnlyList<HeldCartSnapshot> List()
    {
        try
        {
            // Sorting by SavedAt puts the most recently held cart first, whatever order the file
            // stores them in.
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<List<HeldCartSnapshot>>(File.ReadAllText(FilePath)) ?? new())
                    .OrderByDescending(h => h.SavedAt).ToList();
        }
        catch (JsonException)
        {
        }

        // An empty collection expression, so callers get an empty list instead of null.
        return [];
    }

    /// <summary>Gives the snapshot its id and time, then stores it.</summary>
    public static void Save(HeldCartSnapshot snapshot)
    {
        // Any id or time already set on the snapshot is replaced. A fresh GUID in "N" format (32
        // hex digits, no dashes) keeps the ids distinct for Delete.
        snapshot.Id = Guid.NewGuid().ToString("N");
        snapshot.SavedAt = DateTime.Now;
        // The new snapshot is appended after the existing ones, and List orders them again on the
        // next read.
        Write(List().Append(snapshot));
    }

    /// <summary>
    /// An id that matches nothing rewrites the file unchanged.
    /// </summary>
    public static void Delete(string id) => Write(List().Where(h => h.Id != id));

    private static void Write(IEnumerable<HeldCartSnapshot> held)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The complete list is serialised each time, indented for readability.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(held.ToList(), JsonOpts));
    }
}
