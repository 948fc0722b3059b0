using System.Globalization;
using System.Text.RegularExpressions;

namespace BridaVex.Shared.Services.Scales;

/// <summary>How a serial scale talks: the request it needs (if any) and how a reading line is read.</summary>
public sealed partial class ScaleDriverDescriptor
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Sent on every poll; null for scales that stream their weight.</summary>
    public string? PollCommand { get; init; }

    [GeneratedRegex(@"(-?\d+(?:[.,]\d+)?)\s*(kg|g)?", RegexOptions.IgnoreCase)]
    private static partial Regex WeightPattern();

    /// <summary>Reads "ST,GS,   0.750kg" style lines: grams become kg, "US" or "?" marks an unsteady weight.</summary>
    public static bool TryParse(string line, out double weightKg, out bool stable)
    {
        weightKg = 0;
        stable = false;
        var m = WeightPattern().Match(line);
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out weightKg))
            return false;
        if (m.Groups[2].Value.Equals("g", StringComparison.OrdinalIgnoreCase))
            weightKg /= 1000;
        stable = !line.Contains("US", StringComparison.OrdinalIgnoreCase) && !line.Contains('?');
        return true;
    }
}

public static class ScaleDriverRegistry
{
    public static IEnumerable<ScaleDriverDescriptor> All { get; } =
    [
        new() { Id = "generic", DisplayName = "Genel (sürekli çıkış)", Description = "Terazi ağırlığı kendisi sürekli gönderir; satırdaki sayı kg (g ise grama göre) okunur." },
        new() { Id = "poll-w", DisplayName = "İstekli (W komutu)", Description = "Her yoklamada teraziye \"W\" gönderilir, dönen satırdaki ağırlık okunur.", PollCommand = "W\r\n" }
    ];

    /// <summary>A known id as it is; anything else is the generic driver.</summary>
    public static string Normalize(string? id) =>
        All.FirstOrDefault(d => string.Equals(d.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? "generic";

    public static ScaleDriverDescriptor GetDescriptor(string id) => All.First(d => d.Id == Normalize(id));
}
