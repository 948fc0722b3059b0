/*
 * Draws a label template to a bitmap and prints it through a Windows driver. RenderToBitmap paints
 * a white background and then each printable field in order, with DrawField choosing how to draw
 * by field kind. PrintToDriver sends that same bitmap to a print queue once per copy.
 * SaveThermalFile writes printer-language text to a file the user picks, and ShowError reports
 * failures in a message box.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BridaVex.Shared.Models;
using Microsoft.Win32;

namespace BridaVex.Shared.Services;

/// <summary>The WPF half: the label as a bitmap, driver printing, file export and error messages.</summary>
public static partial class TemplateRenderService
{
    public static BitmapSource RenderToBitmap(DesignTemplate template, IReadOnlyDictionary<string, string> data, int dpi)
    {
        // The template's size in millimetres, converted with PxPerMm, gives the drawing
        // coordinates that each field's position and size are measured in.
        double width = template.WidthMm * PxPerMm, height = template.HeightMm * PxPerMm;
        var visual = new DrawingVisual();
        // Nearest-neighbour scaling keeps barcode and bitmap edges sharp instead of blending them
        // when the visual is scaled to the target dpi.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            foreach (var field in Printable(template))
                DrawField(dc, field, LabelDataBuilder.ValueFor(field, data), dpi);
        }

        // Each side is kept at 1 or more pixels, so even a zero-size template still produces a
        // valid bitmap.
        var bitmap = new RenderTargetBitmap(Math.Max(1, Dots(width, dpi)), Math.Max(1, Dots(height, dpi)), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawField(DrawingContext dc, DesignField f, string value, int dpi)
    {
        // Negative sizes are normalised, so X 50 with Width −20 gives a box from 30 to 50.
        var box = new Rect(Math.Min(f.X, f.X + f.Width), Math.Min(f.Y, f.Y + f.Height), Math.Abs(f.Width), Math.Abs(f.Height));
        var stroke = new Pen(DesignColor.ToBrush(f.StrokeColor, Brushes.Black), Math.Max(0.5, f.StrokeThickness));
        var fill = HasFill(f) ? DesignColor.ToBrush(f.FillColor, Brushes.Black) : null;
        // Rotation is about the box centre. The matching Pop after the switch keeps one field's
        // rotation from carrying over to the next.
        dc.PushTransform(new RotateTransform(f.Rotation, box.X + box.Width / 2, box.Y + box.Height / 2));
        switch (KindOf(f))
        {
            case DesignFieldKind.Barcode when value.Length > 0:
                // Barcodes are requested at no less than 40×24 pixels, so a tiny box still gets a
                // readable bitmap.
                var (w, h) = (Math.Max(40, Dots(box.Width, dpi)), Math.Max(24, Dots(box.Height, dpi)));
                try
                {
                    dc.DrawImage(ResolveSymbology(f, value) switch
                    {
                        BarcodeSymbology.Ean13 => Ean13Encoder.ToBitmapSource(value, w, h),
                        BarcodeSymbology.Qr => QrEncoder.ToBitmapSource(value, w, h),
                        _ => Code128Encoder.ToBitmapSource(value, w, h)
                    }, box);
                }
                catch
                {
                    /* a value the symbology cannot carry prints no barcode */
                }

                break;
            case DesignFieldKind.Image:
                // A stored image file takes precedence, and otherwise the field's data value is
                // treated as the image path.
                var path = File.Exists(f.ImagePath) ? f.ImagePath : value;
                if (DesignAssetResolver.LoadImageSource(path, box.Width, box.Height) is { } image)
                    dc.DrawImage(image, box);
                break;
            case DesignFieldKind.Rectangle:
                dc.DrawRectangle(fill, stroke, box);
                break;
            case DesignFieldKind.Ellipse:
                dc.DrawEllipse(fill, stroke, new Point(box.X + box.Width / 2, box.Y + box.Height / 2), box.Width / 2, box.Height / 2);
                break;
            case DesignFieldKind.Line:
                // Lines use the raw, unnormalised coordinates, so a negative width or height
                // changes the line's direction.
                dc.DrawLine(stroke, new Point(f.X, f.Y), new Point(f.X + f.Width, f.Y + f.Height));
                break;
            case DesignFieldKind.Text when value.Length > 0:
                var family = string.IsNullOrWhiteSpace(f.FontFamily) ? "Segoe UI" : f.FontFamily;
                // Auto-fitting steps down from the field's FontSize to a floor of 5, and otherwise
                // the size is used as set.
                var size = f.Responsive || DesignDataKeys.PrefersResponsive(f.Key)
                    ? TextFitHelper.FitBoxFontSize(value, box.Width, box.Height, f.FontSize, family, f.Bold, 5)
                    : f.FontSize;
                var text = TextFitHelper.Format(value, family, size, f.Bold, DesignColor.ToBrush(f.StrokeColor, Brushes.Black));
                text.MaxTextWidth = Math.Max(1, box.Width);
                text.MaxTextHeight = Math.Max(1, box.Height);
                // Text that is still too long for the box is cut with an ellipsis instead of
                // spilling out.
                text.Trimming = TextTrimming.CharacterEllipsis;
                text.TextAlignment = f.TextAlign switch
                {
                    DesignTextAlign.Center => TextAlignment.Center,
                    DesignTextAlign.Right => TextAlignment.Right,
                    _ => TextAlignment.Left
                };
                dc.DrawText(text, box.TopLeft);
                break;
        }

        dc.Pop();
    }

    /// <summary>Prints the rendered label once per copy on the named queue (or the default printer).</summary>
    private static bool PrintToDriver(DesignTemplate template, IReadOnlyDictionary<string, string> data, string jobName, LabelPrintOptions options)
    {
        var dialog = new PrintDialog();
        using var server = new LocalPrintServer();
        if (!string.IsNullOrWhiteSpace(options.PrinterName))
        {
            // The queue is chosen before the dialog opens, so the dialog starts with it selected.
            // A name that matches no queue throws instead of falling back to the default printer.
            dialog.PrintQueue = server.GetPrintQueues().FirstOrDefault(q =>
                    string.Equals(q.FullName, options.PrinterName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Yazıcı bulunamadı: " + options.PrinterName);
        }

        if (options.ShowDialog && dialog.ShowDialog() != true)
            return false;
        // A PrintDpi of zero or less renders at 203 dpi.
        var bitmap = RenderToBitmap(template, data, options.PrintDpi > 0 ? options.PrintDpi : 203);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawImage(bitmap, new Rect(0, 0, template.WidthMm * PxPerMm, template.HeightMm * PxPerMm));
        // Copies below 1 still print once, and each copy is sent as its own print job.
        for (var i = 0; i < Math.Max(1, options.Copies); i++)
            dialog.PrintVisual(visual, jobName);
        return true;
    }

    private static bool SaveThermalFile(string text, string jobName, string extension)
    {
        var dialog = new SaveFileDialog
        {
            Title = extension.ToUpperInvariant() + " olarak kaydet",
            Filter = $"{extension.ToUpperInvariant()} dosyası (*.{extension})|*.{extension}",
            FileName = jobName + "." + extension
        };
        // Cancelling the dialog returns false without writing anything.
        if (dialog.ShowDialog() != true)
            return false;
        File.WriteAllText(dialog.FileName, text);
        return true;
    }

    private static void ShowError(string message) =>
        MessageBox.Show("Yazdırılamadı:\n" + message, "BridaVex Etiket", MessageBoxButton.OK, MessageBoxImage.Error);
}
