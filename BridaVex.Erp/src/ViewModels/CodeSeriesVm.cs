/*
 * Holds editable rows for code series and for the coding areas that pick one of them. In a series
 * row, each change that SetField reports to Label, Prefix, Pad or Next also notifies the computed
 * Display and/or Preview and raises Changed; Id raises nothing. A binding row keeps its own
 * collection of series rows plus the chosen series id, and notifies its collection only when
 * NotifySeriesOptionsChanged is called.
 */
using System.Collections.ObjectModel;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>Bir kod serisi satırı.</summary>
public sealed class CodeSeriesRowVm : ViewModelBase
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Raised only after one of the four editable properties changes, not when Id is set.
    /// </summary>
    public event Action? Changed;

    private string _label = "";
    public string Label { get => _label; set { if (SetField(ref _label, value)) { OnPropertyChanged(nameof(Display)); Changed?.Invoke(); } } }

    private string _prefix = "STK";
    public string Prefix { get => _prefix; set { if (SetField(ref _prefix, value)) { OnPropertyChanged(nameof(Preview)); OnPropertyChanged(nameof(Display)); Changed?.Invoke(); } } }

    private string _pad = "6";
    public string Pad { get => _pad; set { if (SetField(ref _pad, value)) { OnPropertyChanged(nameof(Preview)); Changed?.Invoke(); } } }

    private string _next = "1";
    public string Next { get => _next; set { if (SetField(ref _next, value)) { OnPropertyChanged(nameof(Preview)); Changed?.Invoke(); } } }

    public string Preview
    {
        get
        {
            var p = string.IsNullOrWhiteSpace(Prefix) ? "STK" : Prefix.Trim();
            // Pad falls back to 6 when it won't parse and is clamped to 1..12; Next falls back to
            // 1 and is at least 1.
            int pad = int.TryParse(Pad, out var pd) ? Math.Clamp(pd, 1, 12) : 6;
            int nxt = int.TryParse(Next, out var nx) ? Math.Max(1, nx) : 1;
            // For example, Prefix " AB ", Pad "4" and Next "7" give "AB0007". PadLeft never
            // shortens, so a number longer than pad is kept whole.
            return p + nxt.ToString().PadLeft(pad, '0');
        }
    }

    /// <summary>
    /// Uses Prefix as typed, untrimmed and without the "STK" fallback, so it can differ from
    /// Preview.
    /// </summary>
    public string Display => Label + " (" + Prefix + ")";
}

/// <summary>Bir kodlama alanı (kart / ürün / cari…) ve hangi serinin kullanılacağı.</summary>
public sealed class CodeBindingRowVm : ViewModelBase
{
    public string BindingKey { get; init; } = "";
    public string BindingLabel { get; init; } = "";
    public ObservableCollection<CodeSeriesRowVm> SeriesOptions { get; init; } = new();

    private string _selectedSeriesId = "stk";
    public string SelectedSeriesId { get => _selectedSeriesId; set => SetField(ref _selectedSeriesId, value); }

    /// <summary>
    /// Raises the notification on the same collection instance without replacing it.
    /// </summary>
    public void NotifySeriesOptionsChanged() => OnPropertyChanged(nameof(SeriesOptions));
}
