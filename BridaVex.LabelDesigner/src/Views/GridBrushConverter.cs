/*
 * Turns a grid step in device-independent pixels into a frozen, tiled DrawingBrush; each tile is
 * one square outlined by a thin gray pen. A missing or non-positive step falls back to 96/25.4 ≈
 * 3.78 px, which is one millimetre at 96 DPI.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BridaVex.LabelDesigner.Views;

/// <summary>Grid step in pixels → a tiled brush of grid lines for the design canvas.</summary>
public sealed class GridBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var step = value is double d && d > 0 ? d : 96 / 25.4;
        var cell = new Rect(0, 0, step, step);
        var brush = new DrawingBrush(new GeometryDrawing(null, new Pen(Brushes.Gainsboro, 0.5), new RectangleGeometry(cell)))
        {
            TileMode = TileMode.Tile,
            Viewport = cell,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = cell,
            ViewboxUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One-way only: a brush is never converted back to a step.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
