/*
 * Handles the cashier actions that sit outside scanning: line and whole-document discounts,
 * switching into return mode and filling the cart from an earlier sale, and opening and closing
 * the cash-register shift. Typed amounts go through the same parse path: commas become dots for an
 * invariant-culture parse, and the current culture is tried if that fails. The shift methods share
 * _currentShiftId. EnsureShiftAsync sets it, CloseShiftAsync needs it to be non-empty, and both
 * ask WPF to re-query command states after it changes. HandleEscape steps back one UI layer per
 * press, and WaitForFiscalCompletionAsync polls a submitted document until its payment outcome is
 * known.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BridaVex.Pos.Views;
using BridaVex.Shared.Configuration;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;
using BridaVex.Shared.Helpers;

namespace BridaVex.Pos.ViewModels;

public sealed partial class PosViewModel : ViewModelBase
{
    /// <summary>
    /// Applies a percentage to the selected cart line. It takes the typed box value first and only
    /// opens a prompt, pre-filled with the current percent, when the box is blank.
    /// </summary>
    private void ApplyLineDiscount()
    {
        if (SelectedCartLine == null)
            return;

        var input = LineDiscountInput;
        if (string.IsNullOrWhiteSpace(input))
        {
            // A null result means the dialog was cancelled, which leaves the line untouched. An
            // empty string is not null, so it falls through to the parse and is reported as
            // invalid.
            input = Views.PickListDialog.Prompt(OwnerWindow,
                "Satır iskonto", "İskonto % (0-100)", SelectedCartLine.DiscountPercent.ToString("0.##"));
            if (input == null)
                return;
        }

        // For example, "12,5" becomes "12.5" and parses invariantly as 12.5. If the invariant
        // parse fails, a second parse with the current culture gets a chance.
        if (!double.TryParse(input.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var val)
            && !double.TryParse(input, out val))
        {
            Status = "Geçersiz iskonto yüzdesi";
            return;
        }

        SelectedCartLine.DiscountPercent = val;
        // The input box is cleared so the next call prompts again unless the cashier types a new
        // value.
        LineDiscountInput = "";
        RefreshCartTotals();
        Status = $"Satır iskonto %{SelectedCartLine.DiscountPercent:0.##}";
    }

    /// <summary>
    /// Sets a fixed currency amount off the whole document, using the same input, prompt and parse
    /// flow as the line discount.
    /// </summary>
    private void ApplyDocumentDiscount()
    {
        var input = DocumentDiscountInput;
        if (string.IsNullOrWhiteSpace(input))
        {
            input = Views.PickListDialog.Prompt(OwnerWindow,
                "Belge indirimi", "İndirim tutarı (TL)", DocumentDiscount.ToString("0.##"));
            if (input == null)
                return;
        }

        if (!double.TryParse(input.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var val)
            && !double.TryParse(input, out val))
        {
            Status = "Geçersiz belge indirimi";
            return;
        }

        // Negative input is clamped, so "-5" becomes 0. The zero then empties the input box and
        // reports the discount as removed.
        DocumentDiscount = Math.Max(0, val);
        DocumentDiscountInput = DocumentDiscount > 0 ? DocumentDiscount.ToString("0.##") : "";
        Status = DocumentDiscount > 0 ? $"Belge indirimi {DocumentDiscountText}" : "Belge indirimi kaldırıldı";
    }

    private void ToggleReturnMode()
    {
        IsReturnMode = !IsReturnMode;
        Status = IsReturnMode
            ? "İade modu açık — ürün ekleyip ödeyin veya satıştan yükleyin"
            : "Satış modu";
    }

    /// <summary>
    /// Replaces the cart with the lines of a sale picked in the return window and switches to
    /// return mode.
    /// </summary>
    private async Task LoadReturnFromSaleAsync()
    {
        DocumentDto picked;
        try
        {
            // The picker runs synchronously and may throw while opening. Its errors are reported
            // separately from load errors, and a null pick counts as a cancel.
            picked = ReturnReceiptWindow.Pick(OwnerWindow, _api);
        }
        catch (Exception ex)
        {
            Status = $"İade ekranı açılamadı: {ex.Message}";
            return;
        }

        if (picked == null)
        {
            Status = "İade iptal";
            return;
        }

        Busy = true;
        Status = "İade belgesi yükleniyor...";
        try
        {
            // A picked document without an Id is used as it is. Otherwise the full document is
            // fetched so that its lines are present.
            var full = string.IsNullOrEmpty(picked.Id)
                ? picked
                : await _api.GetDocumentAsync(picked.Id!);

            if (full.Lines.Count == 0)
            {
                Status = "Seçilen belgede satır yok";
                return;
            }

            // Confirmation is only asked when the cart already has items. Declining leaves the
            // cart as it was, and the finally block still clears Busy.
            if (Cart.Count > 0
                && MessageBox.Show(OwnerWindow,
                    "Mevcut sepet silinip iade satırları yüklenecek. Devam?",
                    "İade",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            Cart.Clear();
            foreach (var l in full.Lines)
            {
                // Lines without an item id are skipped, so the cart can end up with fewer lines
                // than the source document.
                if (string.IsNullOrWhiteSpace(l.ItemId)) continue;
                Cart.Add(new CartLine
                {
                    ItemId = l.ItemId!,
                    ItemVariantId = l.ItemVariantId ?? "",
                    Name = l.Item?.Name ?? "Ürün",
                    Code = l.Item?.Code ?? "",
                    Unit = l.Unit ?? l.Item?.Unit ?? "Adet",
                    UnitCode = string.Equals(l.Unit, "Kg", StringComparison.OrdinalIgnoreCase) ? "KG" : "ADET",
                    SellByWeight = l.Item?.SellByWeight ?? false,
                    UnitPrice = l.UnitPrice,
                    TaxRate = l.TaxRate,
                    PriceIncludesVat = l.PriceIncludesVat ?? PricesIncludeVat,
                    Quantity = l.Quantity,
                    DiscountPercent = l.DiscountPercent
                });
            }

            // The document discount from the original sale is carried over together with the
            // lines.
            DocumentDiscount = full.Discount;
            DocumentDiscountInput = full.Discount > 0 ? full.Discount.ToString("0.##") : "";
            IsReturnMode = true;
            // The party is only switched when it exists in the loaded Parties list. Otherwise the
            // current selection stays.
            if (full.Party != null)
                SelectedParty = Parties.FirstOrDefault(p => p.Id == full.Party.Id) ?? SelectedParty;

            // Payment state from the previous cart is reset so that no split or partial amounts
            // carry over into the return.
            ClearPaymentSplits();
            PaymentAmount = "";
            PaymentPanelVisible = false;
            PaymentPartialMode = false;
            PartialOpen = false;
            Status = $"İade yüklendi: {full.DocumentNumber ?? full.Id} · {Cart.Count} satır";
            RefreshCartTotals();
        }
        catch (Exception ex)
        {
            Status = $"İade yüklenemedi: {ex.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Makes sure a shift is open for the selected register. It prompts for opening cash only when
    /// forcePrompt is set; otherwise it passes a null cash value.
    /// </summary>
    private async Task EnsureShiftAsync(bool forcePrompt)
    {
        try
        {
            double? cash = null;
            if (forcePrompt)
            {
                var input = Views.PickListDialog.Prompt(
                    OwnerWindow,
                    "Vardiya aç",
                    "Açılış kasası (TL)",
                    "0");
                if (input == null)
                {
                    Status = "Vardiya açma iptal";
                    return;
                }
                // Input that cannot be parsed falls back to 0 opening cash instead of aborting.
                if (double.TryParse(
                        input.Replace(',', '.'),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var parsed)
                    || double.TryParse(input, out parsed))
                {
                    cash = parsed;
                }
                else
                {
                    cash = 0;
                }
            }

            var shift = await _api.EnsureOpenShiftAsync(SelectedCashRegister?.Id, cash);
            _currentShiftId = shift.Id;
            ShiftLabel = shift.OpenedAt != null
                ? $"Vardiya: açık · {shift.OpenedAt.Value.ToLocalTime():dd.MM HH:mm}"
                : "Vardiya: açık";
            // A silent check keeps the existing status text, so a background call does not
            // overwrite cashier messages.
            Status = forcePrompt ? "Vardiya açıldı" : Status;
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            // On failure the shift is cleared and the label reset, but an error is only shown to
            // the user when they asked to open the shift.
            ShiftLabel = "Vardiya: —";
            _currentShiftId = null;
            if (forcePrompt)
                Status = "Vardiya açılamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Closes the shift recorded by EnsureShiftAsync and sends the counted closing cash.
    /// Unparseable input is sent as 0.
    /// </summary>
    private async Task CloseShiftAsync()
    {
        if (string.IsNullOrEmpty(_currentShiftId))
        {
            Status = "Açık vardiya yok";
            return;
        }

        var input = Views.PickListDialog.Prompt(
            OwnerWindow,
            "Vardiya kapat",
            "Kapanış kasası (TL)",
            "0");
        if (input == null)
        {
            Status = "Vardiya kapatma iptal";
            return;
        }

        double cash = 0;
        if (double.TryParse(input.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            || double.TryParse(input, out parsed))
        {
            cash = parsed;
        }

        Busy = true;
        try
        {
            await _api.CloseShiftAsync(_currentShiftId, cash);
            _currentShiftId = null;
            ShiftLabel = "Vardiya: kapalı";
            Status = "Vardiya kapatıldı";
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            // On failure _currentShiftId is kept, so the close can be tried again.
            Status = "Vardiya kapatılamadı: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Checks the UI states in priority order and undoes only the first active one: line edit,
    /// payment panel, pending weighed item, price check, then search.
    /// </summary>
    private void HandleEscape()
    {
        if (LineEditActive)
        {
            CloseLineEdit();
            return;
        }

        if (PaymentPanelVisible)
        {
            ClosePaymentPanel();
            return;
        }

        if (HasPendingWeighted)
        {
            CancelPendingWeighted();
            return;
        }

        if (PriceCheckMode)
        {
            PriceCheckMode = false;
            Status = "Satış modu";
            return;
        }

        if (ShowSearchResults || !string.IsNullOrWhiteSpace(SearchQuery))
        {
            ClearSearchSilent();
            return;
        }

        // Return mode is only left by Escape once the cart is empty, so a loaded return is not
        // dropped silently.
        if (IsReturnMode && Cart.Count == 0)
        {
            IsReturnMode = false;
            Status = "Satış modu";
            return;
        }

        // With nothing left to close, Escape gives focus back to the barcode input.
        FocusBarcodeRequested?.Invoke();
    }

    /// <summary>Belge tamamlanana veya ödeme başarısız olana kadar Ödeal ödeme durumunu yoklar.</summary>
    private async Task<string?> WaitForFiscalCompletionAsync(string documentId, TimeSpan timeout, CancellationToken ct = default)
    {
        // Returns "COMPLETED", "FISCAL_FAILED", or null when the deadline passes. Each loop waits
        // about one second, so a 60 s timeout gives at most about 60 status reads.
        var deadline = DateTime.UtcNow + timeout;
        var pollAttempt = 0;
        const int syncEvery = 3;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A server-side sync runs on attempts 0, 3, 6 and so on, and its errors are
                // ignored. The status read that follows still runs.
                if (pollAttempt % syncEvery == 0)
                {
                    try { await _api.SyncOdealDocumentAsync(documentId, ct); }
                    catch { }
                }
                pollAttempt++;

                var doc = await _api.GetDocumentAsync(documentId, ct);
                var wf = doc.WorkflowStatus ?? "";
                var ps = doc.PaymentStatus ?? "";
                // PAID is matched without regard to case, while the other status strings must
                // match exactly.
                if (wf == "COMPLETED" || string.Equals(ps, "PAID", StringComparison.OrdinalIgnoreCase))
                    return "COMPLETED";
                if (wf == "FISCAL_FAILED"
                    || ps == "FAILED" || ps == "CANCELLED")
                    return "FISCAL_FAILED";

                Status = wf == "PENDING_FISCAL" || ps == "PENDING"
                    ? $"Ödeal kart ödemesi bekleniyor… ({doc.DocumentNumber ?? documentId})"
                    : $"Ödeal ödeme durumu: {wf}/{ps} ({doc.DocumentNumber ?? documentId})";
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                /* bekle */
            }

            // The delay also observes the token, so cancelling stops the wait without a full extra
            // second.
            await Task.Delay(1000, ct);
        }

        return null;
    }

    /// <summary>
    /// N2 formats with the current culture, for example 1234.5 as "1,234.50" under en-US, followed
    /// by the symbol.
    /// </summary>
    private string FormatMoney(double amount)
        => $"{amount:N2} {CurrencySymbol}";

    /// <summary>
    /// Unknown and null codes fall back to the lira sign.
    /// </summary>
    private static string CurrencySymbolFor(string? currencyCode)
        => currencyCode switch
        {
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            _ => "₺"
        };
}
