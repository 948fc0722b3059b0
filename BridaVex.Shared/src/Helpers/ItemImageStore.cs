/*
 * Looks for an item's picture in the item-images folder as .png, then .jpg, then .jpeg, and
 * returns the first match as a frozen thumbnail decoded 160 pixels wide, or null when no file
 * exists or loading throws.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.Helpers;

/// <summary>Item pictures kept on this PC: item-images/{itemId}.png|.jpg beside the settings file.</summary>
public static class ItemImageStore
{
    public static string Folder => Path.Combine(Path.GetDirectoryName(SettingsService.FilePath)!, "item-images");

    public static ImageSource? Load(string itemId)
    {
        var path = new[] { ".png", ".jpg", ".jpeg" }.Select(ext => Path.Combine(Folder, itemId + ext)).FirstOrDefault(File.Exists);
        if (path is null)
            return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards, and Freeze lets the bitmap be used across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 160;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }
}
