using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>Order, dispatch or invoice; each of them on the sales or the purchase side.</summary>
public enum TradeDocKind
{
    Order,
    Dispatch,
    Invoice
}

/// <summary>One optional field of the item form and whether it is shown on this PC.</summary>
public sealed class ItemFormFieldOptionVm : ViewModelBase
{
    private bool _visible = true;

    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public bool CanToggle { get; init; }
    public bool Visible { get => _visible; set => SetField(ref _visible, value); }
}
