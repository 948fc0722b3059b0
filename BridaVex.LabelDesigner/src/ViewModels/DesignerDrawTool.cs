namespace BridaVex.LabelDesigner.ViewModels;

/// <summary>The canvas tool: Select and Pan move fields, the others draw a new field by dragging.</summary>
public enum DesignerDrawTool
{
    Select,
    Pan,
    Rectangle,
    FilledRectangle,
    Ellipse,
    Line,
    Text,
    QrCode
}
