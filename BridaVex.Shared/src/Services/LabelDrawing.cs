/*
 * Drawing helpers used by the label renderer. They cover turning colour strings into brushes,
 * finding the largest font size that fits a box, loading images decoded to the box size, and
 * rendering EAN-13, QR and Code 128 values to bitmaps through ZXing.Net. Each result is frozen, so
 * it can be shared across threads.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace BridaVex.Shared.Services;

public static class DesignColor
{
    /// <summary>"#RRGGBB" (or any WPF colour name) as a frozen brush; blank or unreadable gives the fallback.</summary>
    public static Brush ToBrush(string? color, Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(color))
            return fallback;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color.Trim()));
            // A frozen brush is read-only, which lets the rendering code use it from any thread.
            brush.Freeze();
            return brush;
        }
        catch (System.FormatException)
        {
            return fallback;
        }
    }
}

public static class TextFitHelper
{
    /// <summary>The largest size from maxSize down to minSize (0.5 steps) at which the wrapped text fits the box.</summary>
    public static double FitBoxFontSize(string text, double width, double height, double maxSize, string fontFamily, bool bold, double minSize)
    {
        if (string.IsNullOrEmpty(text) || width <= 0 || height <= 0)
            return maxSize;
        // The loop steps down in 0.5 steps but stops above minSize. With maxSize 12 and minSize 5
        // it tries 12, 11.5 … 5.5, and if none fits it returns 5. A maxSize below minSize skips
        // the loop and is returned as it is.
        for (var size = maxSize; size > minSize; size -= 0.5)
        {
            var formatted = Format(text, fontFamily, size, bold, Brushes.Black);
            formatted.MaxTextWidth = width;
            // With MaxTextWidth set, MinWidth is the widest word that cannot be broken, and Height
            // is the wrapped height. Both must fit the box.
            if (formatted.MinWidth <= width && formatted.Height <= height)
                return size;
        }

        return Math.Min(maxSize, minSize);
    }

    internal static FormattedText Format(string text, string fontFamily, double size, bool bold, Brush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(fontFamily), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(1, size), brush, 1.0);
}

public static class DesignAssetResolver
{
    /// <summary>A png/jpg/bmp/gif file decoded for a box of the given size (4× for print); SVG and unreadable files give null.</summary>
    public static ImageSource? LoadImageSource(string path, double width, double height)
    {
        if (!File.Exists(path) || path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(Path.GetFullPath(path));
            // OnLoad reads the whole file during EndInit, so the image does not keep the file open
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Only the longer side is given a decode size, and the other side keeps the aspect
            // ratio. A 30×20 box decodes at 120 px wide.
            if (width >= height)
                image.DecodePixelWidth = (int)Math.Ceiling(width * 4);
            else
                image.DecodePixelHeight = (int)Math.Ceiling(height * 4);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class Ean13Encoder
{
    public static ImageSource ToBitmapSource(string value, int width, int height) => BarcodeBitmap.Render(BarcodeFormat.EAN_13, value, width, height);
}

public static class QrEncoder
{
    public static ImageSource ToBitmapSource(string value, int width, int height) => BarcodeBitmap.Render(BarcodeFormat.QR_CODE, value, width, height);
}

public static class Code128Encoder
{
    public static ImageSource ToBitmapSource(string value, int width, int height) => BarcodeBitmap.Render(BarcodeFormat.CODE_128, value, width, height);
}

/// <summary>A ZXing.Net bit matrix as a black-on-white bitmap; ZXing throws for values the format cannot carry.</summary>
internal static class BarcodeBitmap
{
    public static BitmapSource Render(BarcodeFormat format, string value, int width, int height)
    {
        // A margin of 0 leaves out the quiet zone, so the bars fill the drawn box.
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0, [EncodeHintType.CHARACTER_SET] = "UTF-8" };
        BitMatrix matrix = new MultiFormatWriter().encode(value, format, width, height, hints);
        // One byte per module in Gray8, with set modules black (0) and the rest white (255). The
        // row stride is therefore just the matrix width.
        var pixels = new byte[matrix.Width * matrix.Height];
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                pixels[y * matrix.Width + x] = matrix[x, y] ? (byte)0 : (byte)255;
        // The bitmap takes the matrix's own size, which ZXing derives from the requested width and
        // height.
        var bitmap = BitmapSource.Create(matrix.Width, matrix.Height, 96, 96, PixelFormats.Gray8, null, pixels, matrix.Width);
        bitmap.Freeze();
        return bitmap;
    }
}
