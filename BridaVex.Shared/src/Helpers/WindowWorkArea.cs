/*
 * Clamps a window's minimum and current size to the screen work area and centres it on screen.
 */
using System.Windows;

namespace BridaVex.Shared.Helpers;

public static class WindowWorkArea
{
    /// <summary>Fits the window into the screen's work area (above the taskbar), maximised if asked.</summary>
    public static void Apply(Window window, bool maximize, double minWidth, double minHeight)
    {
        var area = SystemParameters.WorkArea;
        window.MinWidth = Math.Min(minWidth, area.Width);
        window.MinHeight = Math.Min(minHeight, area.Height);
        window.MaxHeight = area.Height + 16;
        // An unset width (0 or NaN) falls back to minWidth, and the result is held between
        // minWidth and the area width: width 0, minimum 1200 on a 1024-wide area gives 1024.
        window.Width = Math.Min(Math.Max(window.Width is > 0 ? window.Width : minWidth, minWidth), area.Width);
        window.Height = Math.Min(Math.Max(window.Height is > 0 ? window.Height : minHeight, minHeight), area.Height);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (maximize)
            window.WindowState = WindowState.Maximized;
    }
}
