/*
 * Holds the settings for opening product search. The pick mode decides whether picking a product
 * closes the window, and which confirm button text and window title are shown.
 */
namespace BridaVex.Pos.Views;

public sealed class ProductSearchOptions
{
    public string? InitialQuery { get; init; }
    public bool WeightedOnlyDefault { get; init; }
    public ProductSearchPickMode Mode { get; init; }

    public bool CloseOnPick => Mode == ProductSearchPickMode.AssignQuickButton;
    public string ConfirmButtonText => Mode == ProductSearchPickMode.AssignQuickButton
        ? "Hızlı tuşa ekle"
        : "Ekle (Enter)";
    public string WindowTitle => Mode == ProductSearchPickMode.AssignQuickButton
        ? "Hızlı tuş — ürün seç"
        : "Ürün ara";
}
