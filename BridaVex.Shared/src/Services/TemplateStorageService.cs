/*
 * Gives the template types their Turkish display names and builds each type's starter design.
 * CreateDefault chooses a size in millimetres and a list of data keys. Stacked converts both to
 * design pixels, placing non-barcode keys as equal text rows from the top and barcode keys in one
 * band along the bottom.
 */
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>Names and built-in default designs of the template types.</summary>
public static class TemplateStorageService
{
    /// <summary>
    /// About 3.78 WPF units per millimetre (96 per inch); the render code shares it.
    /// </summary>
    internal const double PxPerMm = 96 / 25.4;

    public static string DisplayNameFor(DesignTemplateType type) => type switch
    {
        DesignTemplateType.Price => "Barkod etiketi",
        DesignTemplateType.Shelf => "Raf etiketi",
        DesignTemplateType.ZReport => "Gün sonu raporu",
        DesignTemplateType.Receipt => "Müşteri fişi",
        DesignTemplateType.Product => "Ürün etiketi",
        _ => type.ToString()
    };

    public static DesignTemplate CreateDefault(DesignTemplateType type)
    {
        // Product, and any type without its own case, gets the 60 × 40 mm layout.
        var (widthMm, heightMm, keys) = type switch
        {
            DesignTemplateType.Price => (50.0, 30.0, new[] { "item.name", "item.price", "item.barcode" }),
            DesignTemplateType.Shelf => (70.0, 40.0, new[] { "item.name", "item.price", "item.unitPrice", "item.origin", "item.barcode" }),
            DesignTemplateType.ZReport => (80.0, 100.0, new[] { "company.name", "z.no", "z.date", "z.receiptCount", "z.salesTotal", "z.cashTotal", "z.cardTotal" }),
            DesignTemplateType.Receipt => (80.0, 100.0, new[] { "company.name", "receipt.no", "receipt.date", "receipt.cashier", "receipt.total", "receipt.qr" }),
            _ => (60.0, 40.0, new[] { "item.name", "item.netContent", "item.price", "item.bestBefore", "item.barcode" })
        };
        return Stacked(type, DisplayNameFor(type), widthMm, heightMm, keys);
    }

    /// <summary>
    /// Text fields one row each from the top; barcode keys side by side in a band at the bottom
    /// (QR keys as squares).
    /// </summary>
    internal static DesignTemplate Stacked(DesignTemplateType type, string name, double widthMm, double heightMm, IReadOnlyList<string> keys)
    {
        var tpl = new DesignTemplate { Type = type, Name = name, WidthMm = widthMm, HeightMm = heightMm };
        double w = widthMm * PxPerMm, h = heightMm * PxPerMm, margin = 2 * PxPerMm;
        var texts = keys.Where(k => !DesignDataKeys.IsBarcodeKey(k)).ToList();
        var codes = keys.Where(DesignDataKeys.IsBarcodeKey).ToList();
        // The band is 14 mm, but at most a third of the height and 0 without barcode keys: a 30 mm
        // label (113.4 px) gets 37.8 px.
        var band = codes.Count > 0 ? Math.Min(14 * PxPerMm, h / 3) : 0;
        // With two text keys on that label, (113.4 − 15.1 − 37.8) / 2 ≈ 30.2 px per row; Max(1, …)
        // guards a list with no text keys.
        var rowHeight = (h - 2 * margin - band) / Math.Max(1, texts.Count);
        foreach (var key in texts)
        {
            // Emphasised rows get 0.75 of the row height as font size, others 0.55, clamped to
            // 6–48: 22.7 or 16.6 for a 30.2 px row.
            var emphasised = key is "item.name" or "item.price";
            // Text fields are added first, so Fields.Count serves as both row index and ZIndex.
            tpl.Fields.Add(new DesignField
            {
                Key = key,
                Label = DesignDataKeys.LabelForKey(key),
                X = margin,
                Y = margin + tpl.Fields.Count * rowHeight,
                Width = w - 2 * margin,
                Height = rowHeight,
                FontSize = Math.Clamp(rowHeight * (emphasised ? 0.75 : 0.55), 6, 48),
                Bold = emphasised,
                Responsive = DesignDataKeys.PrefersResponsive(key),
                ZIndex = tpl.Fields.Count
            });
        }

        var qrCount = codes.Count(IsQrKey);
        // Each QR key gets a band-sized square and linear codes split the rest evenly; with only
        // QR keys the divisor stays 1 and the value goes unused.
        var linearWidth = (w - 2 * margin - qrCount * band) / Math.Max(1, codes.Count - qrCount);
        var x = margin;
        foreach (var key in codes)
        {
            var width = IsQrKey(key) ? band : linearWidth;
            tpl.Fields.Add(new DesignField
            {
                Key = key,
                Label = DesignDataKeys.LabelForKey(key),
                Kind = DesignFieldKind.Barcode,
                Symbology = IsQrKey(key) ? BarcodeSymbology.Qr : BarcodeSymbology.Auto,
                X = x,
                Y = h - margin - band,
                Width = width,
                Height = band,
                ZIndex = tpl.Fields.Count
            });
            x += width;
        }

        return tpl;
    }

    internal static bool IsQrKey(string key) => key is "item.qr" or "receipt.qr";
}
