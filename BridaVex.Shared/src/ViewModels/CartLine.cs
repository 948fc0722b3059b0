/*
 * Holds one POS cart line and raises change notices so bound views refresh the computed
 * DisplayName and LineTotal when the values they depend on change.
 */
using BridaVex.Shared.Helpers;

namespace BridaVex.Shared.ViewModels;

/// <summary>One line of the POS cart; quantity, price, discount and name can change after it is added.</summary>
public sealed class CartLine : ViewModelBase
{
    private double _quantity;
    private double _unitPrice;
    private double _discountPercent;
    private string? _displayNameOverride;

    public string ItemId { get; set; } = "";
    public string ItemVariantId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsFreeSale { get; set; }
    public string Code { get; set; } = "";
    public string Unit { get; set; } = "";
    public string UnitCode { get; set; } = "ADET";
    public bool SellByWeight { get; set; }
    public string? Barcode { get; set; }
    public double TaxRate { get; set; }
    public bool PriceIncludesVat { get; set; }

    public string? DisplayNameOverride
    {
        get => _displayNameOverride;
        set
        {
            // SetField reports only a real change, so DisplayName is re-announced just then; a
            // null override falls back to Name.
            if (SetField(ref _displayNameOverride, value))
                OnPropertyChanged(nameof(DisplayName));
        }
    }

    public string DisplayName => DisplayNameOverride ?? Name;

    public double Quantity { get => _quantity; set => SetAmount(ref _quantity, value); }
    public double UnitPrice { get => _unitPrice; set => SetAmount(ref _unitPrice, value); }
    public double DiscountPercent { get => _discountPercent; set => SetAmount(ref _discountPercent, value); }

    public double LineTotal => PosSaleMath.LineTotal(UnitPrice, Quantity, DiscountPercent);

    /// <summary>
    /// CallerMemberName passes the property name (Quantity, UnitPrice or DiscountPercent) to
    /// SetField. LineTotal is re-announced whenever any of the three changes, since PosSaleMath
    /// computes it from all of them.
    /// </summary>
    private void SetAmount(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (SetField(ref field, value, name))
            OnPropertyChanged(nameof(LineTotal));
    }
}
