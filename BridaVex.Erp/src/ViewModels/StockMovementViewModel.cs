/*
 * Backs a modal that records one stock movement, inbound or outbound, for an item given through a
 * balance row. The constructor copies the item, variant and warehouse ids from that row. Those ids
 * cannot change afterwards, so without an item the save stays disabled. `SaveAsync` checks the
 * typed quantity, posts the movement through `ApiClient`, runs the caller's callback and raises
 * `Closed` with true. Cancel raises `Closed` with false.
 */
using System.Globalization;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>Stok giriş / çıkış modal.</summary>
public sealed class StockMovementViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    /// <summary>
    /// Caller hook that runs after a successful save and before `Closed` fires.
    /// </summary>
    private readonly Action? _onSuccess;
    private bool _busy;
    private string? _itemId;
    private string? _itemVariantId;
    private string? _warehouseId;
    private string _itemLabel = "";
    private string _quantityText = "1";
    private bool _isInbound = true;
    private string _notes = "";
    private string _status = "";

    public StockMovementViewModel(
        ApiClient api,
        StockBalanceDto? prefill,
        bool inbound,
        Action? onSuccess)
    {
        _api = api;
        _onSuccess = onSuccess;
        _isInbound = inbound;
        // Without a prefilled item, `_itemId` stays null; nothing else sets it, so Save stays
        // disabled.
        if (prefill?.Item is not null)
        {
            _itemId = prefill.Item.Id;
            _itemVariantId = prefill.ItemVariant?.Id;
            _warehouseId = prefill.Warehouse?.Id;
            // Current stock is formatted with two decimals in the current culture, for example
            // 12.5 shows as "12.50" or "12,50".
            _itemLabel = $"{prefill.Item.Code} · {prefill.Item.Name} (mevcut: {prefill.Quantity:N2})";
        }

        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => !Busy && !string.IsNullOrEmpty(_itemId));
        // Cancel only raises `Closed` with false; it sends nothing and is not gated by `Busy`.
        CancelCommand = new RelayCommand(() => Closed?.Invoke(false));
    }

    public event Action<bool>? Closed;

    public string Title => IsInbound ? "Stok girişi" : "Stok çıkışı";
    public bool IsInbound
    {
        get => _isInbound;
        set => SetField(ref _isInbound, value);
    }

    public string ItemLabel
    {
        get => _itemLabel;
        set => SetField(ref _itemLabel, value);
    }

    public string QuantityText
    {
        get => _quantityText;
        set => SetField(ref _quantityText, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            if (!SetField(ref _busy, value))
                return;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }

    private async Task SaveAsync()
    {
        if (string.IsNullOrEmpty(_itemId))
            return;
        // A comma is first read as a decimal point under the invariant culture, so "1,5" gives
        // 1.5. If that fails, the unchanged text is parsed with the current culture.
        if (!double.TryParse(
                QuantityText.Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var qty)
            && !double.TryParse(
                QuantityText,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out qty))
        {
            Status = "Geçerli miktar girin";
            return;
        }

        // Zero and negative values are rejected; the direction is carried by `MovementType`, never
        // by the sign of the quantity.
        if (qty <= 0)
        {
            Status = "Miktar 0'dan büyük olmalı";
            return;
        }

        Busy = true;
        try
        {
            await _api.CreateStockMovementAsync(new StockMovementRequest
            {
                ItemId = _itemId!,
                ItemVariantId = _itemVariantId,
                WarehouseId = _warehouseId,
                Quantity = qty,
                MovementType = IsInbound ? "IN" : "OUT",
                Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
            });
            // The callback runs before `Closed`, so the caller can refresh while the modal is
            // still open; on failure neither runs and the message stays in `Status`.
            _onSuccess?.Invoke();
            Closed?.Invoke(true);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
