/*
 * Keeps one editable payment method row and converts it to and from PosPaymentMethodOption. From
 * copies every field of an option. ToOption writes them back with a sort position chosen by the
 * caller and a label that never comes out blank.
 */
using BridaVex.Shared.Helpers;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>Ödeme yöntemi tablosu satırı (ekranda düzenlenebilir).</summary>
public sealed class PaymentMethodRowVm : ViewModelBase
{
    /// <summary>
    /// Code and IsSystem are init-only, so only From or an object initializer sets them.
    /// </summary>
    public string Code { get; init; } = "";
    public bool IsSystem { get; init; }

    private string _label = "";
    public string Label { get => _label; set => SetField(ref _label, value); }

    private string _fiscalKind = "CASH";
    public string FiscalKind { get => _fiscalKind; set => SetField(ref _fiscalKind, value); }

    private bool _enabled = true;
    public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }

    public static PaymentMethodRowVm From(PosPaymentMethodOption m) => new()
    {
        Code = m.Code,
        Label = m.Label,
        FiscalKind = m.FiscalKind,
        Enabled = m.Enabled,
        IsSystem = m.IsSystem,
    };

    public PosPaymentMethodOption ToOption(int sort) => new()
    {
        Code = Code,
        Label = string.IsNullOrWhiteSpace(Label) ? Code : Label.Trim(),
        FiscalKind = FiscalKind,
        Enabled = Enabled,
        Sort = sort,
        IsSystem = IsSystem,
    };
}
