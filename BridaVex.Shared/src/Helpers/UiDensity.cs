using System.Windows;
using System.Windows.Documents;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.Helpers;

public static class UiDensity
{
    /// <summary>The per-PC density becomes the inherited font size of every window.</summary>
    public static void ApplyAtStartup() =>
        TextElement.FontSizeProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(UiPrefsService.IsCompact() ? 12.0 : 14.0, FrameworkPropertyMetadataOptions.Inherits));
}
