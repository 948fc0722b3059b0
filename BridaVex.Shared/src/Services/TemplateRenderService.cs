/*
 * Turns a design template plus its data into ZPL or TSPL label commands, then sends them over TCP
 * to a raw printer or saves them as a file; any other output mode goes to the driver path. ToZpl
 * and ToTspl both walk the visible fields in stacking order and classify each with KindOf. They
 * convert each box from 96-dpi design pixels to printer dots with Box and Dots, and emit one
 * command per field. Errors anywhere in Print are shown to the user and become a false result.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>
/// Prints a template filled with data. This half builds the ZPL/TSPL text and sends it to a raw
/// printer and touches no WPF type; the bitmap and driver half is in TemplateRenderService.Wpf.cs.
/// </summary>
public static partial class TemplateRenderService
{
    private const double PxPerMm = TemplateStorageService.PxPerMm;

    /// <summary>Shows errors itself and returns false; true when the label went out (or was saved).</summary>
    public static bool Print(DesignTemplate template, IReadOnlyDictionary<string, string> data, string jobName, LabelPrintOptions options)
    {
        try
        {
            // A DPI of 0 or less falls back to 203, and copies below 1 become 1, so ^PQ and PRINT
            // always get at least one.
            var dpi = options.PrintDpi > 0 ? options.PrintDpi : 203;
            var copies = Math.Max(1, options.Copies);
            // The mode is trimmed and lower-cased, so "ZPL " matches; null, empty or unknown modes
            // go to the driver, and "raw" means ZPL.
            switch ((options.OutputMode ?? "").Trim().ToLowerInvariant())
            {
                case "raw":
                case "zpl":
                    SendRaw(options, ToZpl(template, data, dpi, copies));
                    return true;
                case "tspl":
                    SendRaw(options, ToTspl(template, data, dpi, copies));
                    return true;
                case "file-zpl":
                    return SaveThermalFile(ToZpl(template, data, dpi, copies), jobName, "zpl");
                case "file-tspl":
                    return SaveThermalFile(ToTspl(template, data, dpi, copies), jobName, "tspl");
                default:
                    return PrintToDriver(template, data, jobName, options);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>A set symbology wins; else QR keys give QR, a valid EAN-13 (or 12 digits) gives EAN-13, the rest Code 128.</summary>
    public static BarcodeSymbology ResolveSymbology(DesignField field, string value)
    {
        if (field.Symbology != BarcodeSymbology.Auto)
            return field.Symbology;
        if (TemplateStorageService.IsQrKey(field.Key))
            return BarcodeSymbology.Qr;
        var digits = value.Trim();
        // A 13-digit value must carry a matching check digit, while 12 digits pass unchecked;
        // letters, other lengths or a wrong check digit give Code 128.
        if (digits.All(char.IsAsciiDigit) && (digits.Length == 12 || (digits.Length == 13 && Ean13CheckDigit(digits) == digits[12] - '0')))
            return BarcodeSymbology.Ean13;
        return BarcodeSymbology.Code128;
    }

    /// <summary>
    /// Weights the first 12 digits 1,3,1,3…: 590123412345 sums to 83, so the check digit is (10 −
    /// 3) % 10 = 7; the outer % 10 maps a sum ending in 0 to 0 rather than 10.
    /// </summary>
    private static int Ean13CheckDigit(string digits)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }

    public static string ToZpl(DesignTemplate template, IReadOnlyDictionary<string, string> data, int dpi, int copies)
    {
        // ^CI28 selects UTF-8, matching the bytes SendRaw writes.
        var sb = new StringBuilder("^XA\n^CI28\n");
        // A 50 mm width is about 189 px, and 189 × 203 / 96 ≈ 400 dots at 203 dpi.
        sb.Append(Invariant($"^PW{Dots(template.WidthMm * PxPerMm, dpi)}\n^LL{Dots(template.HeightMm * PxPerMm, dpi)}\n"));
        foreach (var f in Printable(template))
        {
            var (x, y, w, h, t) = Box(f, dpi);
            // Quarter turns 0–3 map to the ZPL orientations N, R, I, B (0°, 90°, 180°, 270°).
            var o = "NRIB"[Quarter(f.Rotation)];
            var value = LabelDataBuilder.ValueFor(f, data);
            // Empty text or barcode values, images and unlisted kinds yield null and print
            // nothing. QR magnification is the smaller side / 30, clamped to 1–10, so 150 dots
            // gives 5. Filled shapes use their smaller side as border so they come out solid. A
            // line no wider than its stroke either way is drawn as a box; otherwise ^GD leans 'L'
            // when width and height share a sign and 'R' when not.
            var line = KindOf(f) switch
            {
                DesignFieldKind.Text when value.Length > 0 => TextZpl(f, value, dpi, w, h, o),
                DesignFieldKind.Barcode when value.Length > 0 => ResolveSymbology(f, value) switch
                {
                    BarcodeSymbology.Qr => $"^BQN,2,{Math.Clamp(Math.Min(w, h) / 30, 1, 10)}^FH^FDQA,{ZplText(value)}",
                    BarcodeSymbology.Ean13 => $"^BY2^BE{o},{h},N,N^FD{value}",
                    _ => $"^BY2^BC{o},{h},N,N,N^FH^FD{ZplText(value)}"
                },
                DesignFieldKind.Rectangle => $"^GB{w},{h},{(HasFill(f) ? Math.Min(w, h) : t)},B,0",
                DesignFieldKind.Ellipse => $"^GE{w},{h},{(HasFill(f) ? Math.Min(w, h) : t)},B",
                DesignFieldKind.Line when w <= t || h <= t => $"^GB{Math.Max(w, t)},{Math.Max(h, t)},{t},B,0",
                DesignFieldKind.Line => $"^GD{w},{h},{t},B,{(f.Width > 0 == f.Height > 0 ? 'L' : 'R')}",
                _ => null
            };
            if (line != null)
                sb.Append(Invariant($"^FO{x},{y}")).Append(line).Append("^FS\n");
        }

        return sb.Append(Invariant($"^PQ{copies}\n^XZ\n")).ToString();
    }

    public static string ToTspl(DesignTemplate template, IReadOnlyDictionary<string, string> data, int dpi, int copies)
    {
        // Sizes are written in millimetres with a decimal point whatever the culture; CLS clears
        // the image buffer before the drawing commands.
        var sb = new StringBuilder(Invariant($"SIZE {template.WidthMm:0.#} mm,{template.HeightMm:0.#} mm\nGAP 2 mm,0 mm\nDIRECTION 1\nCODEPAGE UTF-8\nCLS\n"));
        foreach (var f in Printable(template))
        {
            var (x, y, w, h, t) = Box(f, dpi);
            var r = Quarter(f.Rotation) * 90;
            var value = LabelDataBuilder.ValueFor(f, data);
            // TSPL aligns text around x, so x moves to the box centre or right edge. The alignment
            // code is the enum value + 1, and TextZpl indexes "LCR" the same way, so the enum
            // order must stay left, centre, right. Font multipliers are FontSize × 0.75, so 16 px
            // gives 12. Diagonals take endpoints from X/Y and Width/Height directly, keeping their
            // direction when sizes are negative.
            var line = KindOf(f) switch
            {
                DesignFieldKind.Text when value.Length > 0 => Invariant(
                    $"TEXT {x + (f.TextAlign == DesignTextAlign.Center ? w / 2 : f.TextAlign == DesignTextAlign.Right ? w : 0)},{y},\"0\",{r},{Math.Max(1, Math.Round(f.FontSize * 0.75))},{Math.Max(1, Math.Round(f.FontSize * 0.75))},{(int)f.TextAlign + 1},{TsplText(value)}"),
                DesignFieldKind.Barcode when value.Length > 0 => ResolveSymbology(f, value) switch
                {
                    BarcodeSymbology.Qr => $"QRCODE {x},{y},L,{Math.Clamp(Math.Min(w, h) / 30, 1, 10)},A,{r},{TsplText(value)}",
                    BarcodeSymbology.Ean13 => $"BARCODE {x},{y},\"EAN13\",{h},0,{r},2,2,{TsplText(value)}",
                    _ => $"BARCODE {x},{y},\"128\",{h},0,{r},2,2,{TsplText(value)}"
                },
                DesignFieldKind.Rectangle => HasFill(f) ? $"BAR {x},{y},{w},{h}" : $"BOX {x},{y},{x + w},{y + h},{t}",
                DesignFieldKind.Ellipse => $"ELLIPSE {x},{y},{w},{h},{t}",
                DesignFieldKind.Line when w <= t || h <= t => $"BAR {x},{y},{Math.Max(w, t)},{Math.Max(h, t)}",
                DesignFieldKind.Line => $"DIAGONAL {Dots(f.X, dpi)},{Dots(f.Y, dpi)},{Dots(f.X + f.Width, dpi)},{Dots(f.Y + f.Height, dpi)},{t}",
                _ => null
            };
            if (line != null)
                sb.Append(line).Append('\n');
        }

        return sb.Append(Invariant($"PRINT 1,{copies}\n")).ToString();
    }

    private static string TextZpl(DesignField f, string value, int dpi, int w, int h, char orientation)
    {
        // Font size goes from pixels to dots; the block allows as many lines as fit, e.g. a 60-dot
        // box with 21-dot text gets 2, never under 1.
        var size = Math.Max(1, Dots(f.FontSize, dpi));
        return $"^A0{orientation},{size},{size}^FB{w},{Math.Max(1, h / size)},0,{"LCR"[(int)f.TextAlign]},0^FH^FD{ZplText(value)}";
    }

    private static void SendRaw(LabelPrintOptions options, string text)
    {
        if (string.IsNullOrWhiteSpace(options.RawHost))
            throw new InvalidOperationException("RAW yazıcı adresi ayarlanmamış (Ayarlar → RAW sunucu).");
        using var client = new TcpClient();
        // Waits up to 5 seconds; a refused connection surfaces as an exception from Wait, which
        // Print reports.
        if (!client.ConnectAsync(options.RawHost.Trim(), options.RawPort).Wait(TimeSpan.FromSeconds(5)))
            throw new TimeoutException($"Yazıcıya bağlanılamadı: {options.RawHost}:{options.RawPort}");
        client.GetStream().Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Visible fields in stacking order.</summary>
    internal static IEnumerable<DesignField> Printable(DesignTemplate template) =>
        template.Fields.Where(f => f.Visible).OrderBy(f => f.ZIndex);

    /// <summary>As the designer shows it: barcode and image-path keys draw as barcodes and images.</summary>
    internal static DesignFieldKind KindOf(DesignField f) =>
        f.Kind == DesignFieldKind.Barcode || DesignDataKeys.IsBarcodeKey(f.Key) ? DesignFieldKind.Barcode
        : f.Kind == DesignFieldKind.Text && DesignDataKeys.IsImagePathKey(f.Key) ? DesignFieldKind.Image
        : f.Kind;

    private static bool HasFill(DesignField f) => !string.IsNullOrWhiteSpace(f.FillColor);

    /// <summary>Top-left, size and stroke in printer dots; lines may have negative sizes.</summary>
    private static (int X, int Y, int W, int H, int T) Box(DesignField f, int dpi) => (
        Dots(Math.Min(f.X, f.X + f.Width), dpi), Dots(Math.Min(f.Y, f.Y + f.Height), dpi),
        Math.Max(1, Dots(Math.Abs(f.Width), dpi)), Math.Max(1, Dots(Math.Abs(f.Height), dpi)),
        Math.Max(1, Dots(f.StrokeThickness, dpi)));

    /// <summary>
    /// Converts 96-dpi pixels to printer dots, rounded: 10 px at 203 dpi is 21.1, so 21.
    /// </summary>
    private static int Dots(double px, int dpi) => (int)Math.Round(px * dpi / 96.0);

    /// <summary>
    /// Normalises any angle, negative ones included, to 0–359 and rounds to the nearest quarter:
    /// −90 gives 3 (270°), and 350 rounds to 4, which % 4 wraps to 0.
    /// </summary>
    private static int Quarter(double rotation) => (int)Math.Round(((rotation % 360) + 360) % 360 / 90) % 4;

    /// <summary>^FH escapes: the hex indicator and the command prefixes.</summary>
    private static string ZplText(string value) => value.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");

    /// <summary>
    /// Quotes the value and writes each embedded double quote as \["], the TSPL escape for it.
    /// </summary>
    private static string TsplText(string value) => "\"" + value.Replace("\"", "\\[\"]") + "\"";

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
