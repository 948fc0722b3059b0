/*
 * Window that shows a rendered label bitmap together with its pixel size, millimetre size and DPI.
 * It can save that same bitmap as a PNG file or copy it to the clipboard.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BridaVex.LabelDesigner.Views;

public partial class PngPreviewWindow
{
    private readonly BitmapSource _bitmap;

    public PngPreviewWindow(BitmapSource bitmap, double widthMm, double heightMm)
    {
        InitializeComponent();
        _bitmap = bitmap;
        PreviewImage.Source = bitmap;
        // DPI is truncated to an integer, and the same text fills both the header and the footer.
        var info = $"{bitmap.PixelWidth} × {bitmap.PixelHeight} px  ·  {widthMm:F1} × {heightMm:F1} mm  ·  {(int)bitmap.DpiX} DPI";
        InfoText.Text = info;
        FooterInfo.Text = info;
    }

    private void SavePng_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "PNG olarak kaydet",
            Filter = "PNG dosyası (*.png)|*.png",
            FileName = "etiket-onizleme.png"
        };

        // ShowDialog returns a nullable bool, so a cancel or a null result both return without
        // saving.
        if (dlg.ShowDialog() != true)
            return;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(_bitmap));
        // FileMode.Create overwrites any existing file at the chosen path.
        using var stream = new FileStream(dlg.FileName, FileMode.Create);
        encoder.Save(stream);
        MessageBox.Show("Kaydedildi:\n" + dlg.FileName, "PNG Kaydedildi",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CopyClipboard_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetImage(_bitmap);
        MessageBox.Show("PNG panoya kopyalandı.", "Kopyalandı",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
