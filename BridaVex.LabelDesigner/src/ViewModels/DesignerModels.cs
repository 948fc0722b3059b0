/*
 * Pairs a value with display text; ToString returns the text, so a plain list can show it. Also
 * gives the short unit name for DesignSizeUnit, where any other unit shows as mm.
 */
using BridaVex.Shared.Models;

namespace BridaVex.LabelDesigner.ViewModels;

/// <summary>Etiketli seçenek değeri.</summary>
public sealed class LabeledOption<T>
{
    public LabeledOption(T value, string label)
    {
        Value = value;
        Label = label;
    }

    public T Value { get; }
    public string Label { get; }

    public override string ToString() => Label;
}

public static class DesignSizeUnitExtensions
{
    public static string Label(this DesignSizeUnit unit) => unit switch
    {
        DesignSizeUnit.Cm => "cm",
        DesignSizeUnit.Px => "px",
        _ => "mm"
    };
}
