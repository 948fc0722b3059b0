/*
 * Drives the point-of-sale checkout flow: collecting payment splits, submitting a sale to the
 * server API, and then following its fiscal-device outcome until the cart can be cleared. A
 * submitted sale either completes at once, becomes an open-account document, or enters a fiscal
 * wait. In the wait, the pending document id and payments are kept in `_pendingFiscalDocumentId`
 * and `_pendingFiscalPayments`, and a cancellable poll runs under `_fiscalWaitCts`. The confirm,
 * retry, cancel and release handlers all read that shared state and cancel the poll before acting.
 * `ClearCartAfterSale` is the common exit that prints a receipt and resets the cart, the payments
 * and the fiscal state. Held carts are snapshots saved to and loaded from `HeldCartStore`, outside
 * the sale flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed partial class PosViewModel : ViewModelBase
{
    /// <summary>
    /// Picks the discount target by priority: a selected cart line gets a line discount; otherwise
    /// a non-empty cart gets a document discount; otherwise only a status hint is shown.
    /// </summary>
    private void ApplyDiscountSmart()
    {
        if (SelectedCartLine != null) { ApplyLineDiscount(); return; }
        if (Cart.Count > 0) { ApplyDocumentDiscount(); return; }
        Status = "İskonto için sepet satırı seçin veya ürün ekleyin";
    }

    private async Task ToggleShiftAsync()
    {
        // A non-empty shift id means a shift is open, so the toggle closes it; otherwise it opens
        // one and forces the prompt.
        if (!string.IsNullOrEmpty(_currentShiftId)) await CloseShiftAsync();
        else await EnsureShiftAsync(forcePrompt: true);
    }

    private void SetButtonSize(string size)
    {
        // Any label other than XS, S or L falls through to the medium dimensions, so an unknown
        // string gives 124×92.
        _settings.PosQuickButtonWidth = SizeToDims(size).Width;
        _settings.PosQuickButtonHeight = SizeToDims(size).Height;
        // Settings are saved before the change notification, so the view reads values that are
        // already persisted.
        SettingsService.Save(_settings);
        NotifyTouchAndButtonSizes();
    }

    /// <summary>
    /// Maps a size label to its quick-button pixel dimensions; `InferButtonSizeLabel` maps these
    /// back to a label.
    /// </summary>
    private static (double Width, double Height) SizeToDims(string size) => size switch
    {
        "XS" => (92, 68),
        "S" => (108, 80),
        "L" => (148, 110),
        _ => (124, 92)
    };

    /// <summary>
    /// The checks run in order and each uses OR, so the first threshold hit wins. Example: 92×68
    /// gives XS, 108×80 gives S, 148×110 gives L and 124×92 gives M. A mixed size such as 150×70
    /// gives XS, because the height test on the first line already matches.
    /// </summary>
    private static string InferButtonSizeLabel(double w, double h)
    {
        if (w <= 96 || h <= 72) return "XS";
        if (w <= 116 || h <= 86) return "S";
        if (w >= 140 || h >= 104) return "L";
        return "M";
    }

    private void ChangeGroupPanelHeight(double delta)
    {
        // The height is kept between 72 and 220. Example: 210 + 20 is clamped to 220, and 80 − 20
        // is clamped to 72.
        _settings.PosGroupPanelHeight = Math.Clamp(_settings.PosGroupPanelHeight + delta, 72, 220);
        SettingsService.Save(_settings);
        OnPropertyChanged(nameof(GroupPanelHeight));
    }

    /// <summary>
    /// Adds the typed amount to the running split for the current payment method. Repeated calls
    /// for the same method accumulate rather than add new entries.
    /// </summary>
    private void AddPartialPayment()
    {
        var amt = ParseAmount(PaymentAmount);
        // An empty or non-positive amount means "pay the rest". It is used only when something
        // remains and a method is selected; otherwise the call does nothing.
        if (amt <= 0)
        {
            if (Remaining > 0 && SelectedPayMethod != null)
                amt = Remaining;
            else
                return;
        }

        // A selected method's code wins; without one, the cash/card toggle decides between the
        // CASH and CARD keys.
        var code = SelectedPayMethod?.Code ?? (PaymentMethodCash ? "CASH" : "CARD");
        // A missing key leaves `cur` at 0. Example: an existing CASH split of 20 plus 15.5 stores
        // 35.5, rounded to two decimals.
        _paymentSplits.TryGetValue(code, out var cur);
        _paymentSplits[code] = Math.Round(cur + amt, 2);
        PaymentAmount = "";
        SyncPaidBannerFromSplits();
        // The `CartTotal > 0` check keeps an empty or zero-total cart from showing "payment
        // complete".
        if (PaidTotal >= CartTotal && CartTotal > 0)
            Status = "Ödeme tamam — Tamamla ile bitirin";
        else
            Status = $"Ödeme eklendi · Kalan: {RemainingText}";
    }

    /// <summary>
    /// Charges the whole cart total in one payment line with the given method code.
    /// </summary>
    private async Task CheckoutFullAsync(string method)
    {
        if (Cart.Count == 0 || CartTotal <= 0) return;
        // Existing partial splits would conflict with the single-method payment. They are cleared
        // only after the user confirms; declining aborts the checkout.
        if (PaidTotal > 0)
        {
            if (MessageBox.Show("Mevcut parçalı ödemeler silinip tek yöntemle tahsil edilecek. Devam?", "Tam ödeme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            ClearPaymentSplits();
            PaymentAmount = "";
        }
        PaymentPanelVisible = false;
        PaymentPartialMode = false;
        await SubmitSaleAsync(new List<PaymentLine>
        {
            new() { PaymentMethod = method, Amount = CartTotal }
        });
    }

    /// <summary>
    /// Submits the accumulated splits, but only once they cover the cart total.
    /// </summary>
    private async Task CheckoutPartialAsync()
    {
        if (PaidTotal < CartTotal)
        {
            Status = "Eksik ödeme: " + RemainingText;
            return;
        }

        // Zero-valued splits are dropped so they are never sent as payment lines.
        var payments = _paymentSplits.Where(kv => kv.Value > 0).Select(kv => new PaymentLine { PaymentMethod = kv.Key, Amount = kv.Value }).ToList();
        if (payments.Count == 0) { Status = "Ödeme tutarı yok"; return; }
        PaymentPanelVisible = false;
        PaymentPartialMode = false;
        await SubmitSaleAsync(payments);
    }

    /// <summary>
    /// Creates the sale on the server and routes the result to one of three paths: an open-account
    /// document, a fiscal-device wait, or immediate completion. When `onAccount` is true, the
    /// payment-sufficiency check is skipped.
    /// </summary>
    private async Task SubmitSaleAsync(List<PaymentLine> payments, bool onAccount = false)
    {
        // Refuses to run while another operation is busy or while a previous sale is still held by
        // the fiscal lock. This prevents a second sale for the same cart.
        if (Busy || HasFiscalLock) return;
        if (Cart.Count == 0) { Status = "Sepet boş"; return; }
        // The 0.009 tolerance absorbs rounding in double sums. Example: for a total of 10.00,
        // payments of 9.995 give 10.004, which passes; payments of 9.99 give 9.999, which is
        // rejected.
        if (!onAccount && payments.Sum(p => p.Amount) + 0.009 < CartTotal)
        {
            Status = $"Eksik ödeme: kalan {RemainingText}";
            return;
        }

        Busy = true;
        PosTrace.Event("POS_SUBMIT", $"lines={Cart.Count} cartTotal={CartTotal:F2} server={_api.BaseUrl} loggedIn={_api.IsLoggedIn}");
        Status = $"Sunucuya gönderiliyor… ({_api.BaseUrl})";
        try
        {
            // The license is checked before the sale is built, so an unlicensed terminal never
            // posts a sale.
            var hasLicense = await _api.GetAsync<HasLicenseResponse>("/api/v1/licensing/has-license");
            PosTrace.Event("POS_LICENSE_CHECK", new { hasLicense.HasLicense, hasLicense.Status, hasLicense.Message });
            if (!hasLicense.HasLicense)
            {
                PosTrace.Freeze($"No license: {hasLicense.Message}");
                Status = hasLicense.Message; return;
            }
            // One stamp is used as the identifier, the external reference and the trace id. This
            // lets the server record and the local trace be matched.
            var stamp = PosTrace.Stamp();
            // `CashAmount` and `CardAmount` only sum methods whose code is exactly CASH or CARD,
            // ignoring case. Any other method code travels only inside `Payments`.
            var dto = new SaleCreateRequest
            {
                CashRegisterId = SelectedCashRegister?.Id,
                PartyId = SelectedParty?.Id,
                Identifier = $"POS-{stamp}",
                ExternalRef = $"POS-{stamp}",
                PosTrace = stamp,
                IsReturn = IsReturnMode,
                LinePricesIncludeVat = PosSaleMath.LinePricesIncludeVat(Cart),
                BridaVexSource = "canOS",
                OpenAccountDocument = onAccount,
                CashAmount = payments.Where(p => string.Equals(p.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount),
                CardAmount = payments.Where(p => string.Equals(p.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount),
                Payments = payments,
                Discount = DocumentDiscount,
                Lines = Cart.Select(l => new SaleLineDto
                {
                    ItemId = l.ItemId,
                    ItemVariantId = l.ItemVariantId,
                    Name = l.DisplayNameOverride ?? l.Name,
                    UnitPrice = l.UnitPrice,
                    Quantity = l.Quantity,
                    TaxRate = l.TaxRate,
                    Unit = l.Unit,
                    UnitCode = l.UnitCode,
                    PriceIncludesVat = l.PriceIncludesVat,
                    DiscountPercent = l.DiscountPercent
                }).ToList()
            };
            var response = await _api.PostAsync<CreateSaleResponse>("/api/v1/sales", dto);
            PosTrace.Event("POS_CREATE_OK", new { response.DocumentId, response.ReceiptNo, response.FiscalStatus, response.FinalPaymentStatus, response.FiscalError });
            // An open-account sale needs a second call to mark the created document as open
            // account. No receipt is printed, and the pending-document list is reloaded so the new
            // document appears.
            if (onAccount)
            {
                var ack = await _api.PostObjectAsync("/api/v1/sales/" + Uri.EscapeDataString(response.DocumentId) + "/open-account", new { note = "POS açık hesap" });
                PosTrace.Event("POS_OPEN_ACCOUNT_OK", new { response.DocumentId, ack.Message });
                Status = ack.Message + " Belge no: " + (response.ReceiptNo ?? response.DocumentId);
                ClearCartAfterSale(null, null, printReceipt: false);
                await LoadPendingDocumentsAsync();
                return;
            }

            // When the server reports that the fiscal device must finish the payment, the cart is
            // not cleared here. The wait handler keeps it locked until the device outcome is
            // known.
            if (RequiresFiscalDeviceWait(response))
            {
                await HandleFiscalDeviceWaitAsync(response.DocumentId, payments, dto.CashRegisterId, response.FiscalDeviceId);
                return;
            }

            var no = response.ReceiptNo;
            Status = "Satış tamamlandı " + (no != null ? "(#" + no + ") " : "") + "canOS";
            PosTrace.Event("POS_COMPLETE", new { success = true, source = "canOS", trace = PosTrace.Current, documentId = response.DocumentId, receiptNo = no, fiscalStatus = response.FiscalStatus, finalPaymentStatus = response.FinalPaymentStatus, totalAmount = response.TotalAmount });
            PosTrace.Freeze("POS sale completed: " + response.DocumentId + " receipt=" + no);
            // Only this immediate-completion path prints a receipt with the server's receipt
            // number and the payments actually sent.
            ClearCartAfterSale(no, payments);
        }
        catch (ApiException ex)
        {
            PosTrace.Event("POS_API_EXCEPTION", new { ex.StatusCode, ex.Message, body = ex.ResponseBody });
            // A server error whose message mentions payment is shown as a remaining-amount
            // message. Any other API error shows the server message as-is.
            if (ex.Message.Contains("ödeme", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("payment", StringComparison.OrdinalIgnoreCase))
            {
                Status = $"Eksik ödeme: kalan {RemainingText}";
            }
            else
            {
                Status = ex.Message;
            }
            PosTrace.Freeze($"POS API exception: {ex.Message}");
            // After an API error the pending documents are reloaded, since the server may have
            // stored a document before failing. Other exceptions do not reload.
            await LoadPendingDocumentsAsync();
        }
        catch (Exception ex)
        {
            PosTrace.Event("POS_EXCEPTION", new { ex.GetType().FullName, ex.Message });
            Status = $"POS hata: {ex.Message} ({_api.BaseUrl})";
            PosTrace.Freeze($"POS exception: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the fiscal-wait and open-account returns, so the busy
            // flag and totals are always refreshed.
            Busy = false;
            RefreshCartTotals();
        }
    }

    /// <summary>
    /// Puts the screen into the hard-fail fiscal state. The sale exists on the server, so only
    /// resend or clear-cart remain offered and the cancel action is blocked.
    /// </summary>
    private void EnterFiscalHardFail(string docId, List<PaymentLine> payments, string message)
    {
        _pendingFiscalDocumentId = docId;
        _pendingFiscalPayments = payments;
        FiscalHardFail = true;
        FiscalWaitVisible = true;
        Busy = false;
        FiscalPanelTitle = "ÖKC fişi yazdırılamadı";
        FiscalPanelHint = $"Satış kaydı oluşturuldu (belge {docId}). Yeni satış açmayın — «ÖKC'ye tekrar gönder» veya «Sepeti temizle». «ÖKC iptal» bu durumda kapalıdır (çift satış riski).";
        Status = message;
        // These computed properties depend on the fields set above, so each one is raised
        // explicitly. The requery call makes command `CanExecute` states update at once.
        OnPropertyChanged(nameof(HasFiscalLock));
        OnPropertyChanged(nameof(CanStartNewSale));
        OnPropertyChanged(nameof(ShowConfirmFiscalPaid));
        OnPropertyChanged(nameof(ShowCancelFiscalWait));
        OnPropertyChanged(nameof(FiscalRetryLabel));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Locks the cart on a pending fiscal document, shows a panel worded for the card/cash mix, and
    /// polls the server for up to five minutes. It then completes, enters a failure state, or
    /// reports a timeout.
    /// </summary>
    private async Task HandleFiscalDeviceWaitAsync(string docId, List<PaymentLine> payments, string? cashRegisterId, string? fiscalDeviceId)
    {
        _pendingFiscalDocumentId = docId;
        _pendingFiscalPayments = payments;
        FiscalHardFail = false;
        FiscalWaitVisible = true;
        Busy = false;
        OnPropertyChanged(nameof(HasFiscalLock));
        OnPropertyChanged(nameof(CanStartNewSale));
        // Amounts above 0.009 count as present, so the panel text reflects cash-only, card-only or
        // mixed payment.
        var cardAmt = payments.Where(p => string.Equals(p.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);
        var cashAmt = payments.Where(p => string.Equals(p.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);
        var hasCard = cardAmt > 0.009;
        var hasCash = cashAmt > 0.009;
        FiscalPanelTitle = hasCard && !hasCash
            ? "Kart ödemesi bekleniyor"
            : hasCash && !hasCard ? "Cihazda nakit onayı / fiş bekleniyor" : "Cihazda ödeme / fiş bekleniyor";
        FiscalPanelHint = hasCard && !hasCash
            ? "Ürün eklemek: «ÖKC iptal» → sepete ekle → Nakit/Kart. Aynı fiş tekrar: «Cihaza tekrar gönder». Ödeme alındıysa «Ödeme alındı»."
            : hasCash && !hasCard
                ? "Ürün eklemek: «ÖKC iptal» → sepete ekle → Nakit/Kart. Aynı fiş tekrar: «Cihaza tekrar gönder»."
                : "Ürün eklemek: «ÖKC iptal» → sepete ekle → Nakit/Kart. Aynı fiş tekrar: «Cihaza tekrar gönder».";
        OnPropertyChanged(nameof(FiscalRetryLabel));
        OnPropertyChanged(nameof(ShowConfirmFiscalPaid));
        OnPropertyChanged(nameof(ShowCancelFiscalWait));
        CommandManager.InvalidateRequerySuggested();
        Status = hasCard && hasCash
            ? $"Ödeal — nakit ({FormatMoney(cashAmt)}) + kart ({FormatMoney(cardAmt)}): cihazda ödemeyi bitirin."
            : hasCard
                ? "Ödeal — sepet cihaza gönderildi. Terminalde kart çekimini onaylayın."
                : "Ödeal — sepet cihaza gönderildi. PAX'ta nakit onayı verin; fiş o zaman çıkar.";

        // Any earlier wait is cancelled and disposed before a new token is created. Only one poll
        // is live at a time, and the retry, confirm and cancel handlers stop it through this
        // field.
        _fiscalWaitCts?.Cancel();
        _fiscalWaitCts?.Dispose();
        _fiscalWaitCts = new CancellationTokenSource();

        string outcome;
        try
        {
            outcome = await WaitForFiscalCompletionAsync(docId, TimeSpan.FromMinutes(5), _fiscalWaitCts.Token);
        }
        catch (OperationCanceledException)
        {
            Busy = false;
            CommandManager.InvalidateRequerySuggested();
            return;
        }

        if (outcome == "COMPLETED")
        {
            FinishSuccessfulFiscalSale(cashAmt, cardAmt);
            return;
        }

        // A device failure or cancellation is treated like a hard fail. The document already
        // exists on the server, so cancelling the fiscal wait is disabled.
        if (outcome == "FISCAL_FAILED")
        {
            FiscalHardFail = true;
            FiscalPanelTitle = "Ödeme iptal/başarısız";
            Status = "Cihaz ödemesi başarısız/iptal — «Ödeme alındı», «Cihaza tekrar gönder» veya «Sepeti temizle» kullanın.";
            FiscalPanelHint = Status + " «ÖKC iptal» kapalı (çift satış önlemi).";
            OnPropertyChanged(nameof(FiscalRetryLabel));
            OnPropertyChanged(nameof(ShowConfirmFiscalPaid));
            OnPropertyChanged(nameof(ShowCancelFiscalWait));
        }
        else
        {
            Status = "Süre doldu — cihaz yanıt vermedi. Ödeme alındıysa «Ödeme alındı» deyin.";
            FiscalPanelHint = Status;
        }

        Busy = false;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The poll may resume off the UI thread. When the dispatcher reports no access, the call
    /// re-enters itself on the UI thread before touching the bound collections.
    /// </summary>
    private void FinishSuccessfulFiscalSale(double cashAmt, double cardAmt)
    {
        var d = Application.Current?.Dispatcher;
        if (d != null && !d.CheckAccess())
        {
            d.Invoke(() => FinishSuccessfulFiscalSale(cashAmt, cardAmt));
            return;
        }

        // The pending document id is passed as the receipt number. `ClearCartAfterSale` prints
        // before it clears the fiscal state, so the id is still set when the receipt is built.
        ClearCartAfterSale(_pendingFiscalDocumentId, _pendingFiscalPayments);
        Status = "Satış tamamlandı — fiş cihaza gönderildi";
    }

    /// <summary>
    /// Lets the operator declare the device payment received and asks the server to confirm the
    /// pending document.
    /// </summary>
    private async Task ConfirmFiscalPaidAsync()
    {
        if (string.IsNullOrEmpty(_pendingFiscalDocumentId) || Busy) return;
        // A confirmation dialog is shown only in the hard-fail state. During a normal wait the
        // button proceeds directly.
        if (FiscalHardFail && MessageBox.Show("Ödeal cihazında ödeme gerçekten alındıysa satışı tamamlayın.\n\nÖdeme alınmadıysa iptal edin — yanlış tamamlamak stok/ciro hatası yaratır.", "Ödeme alındı — onay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Busy = true;
        try
        {
            var doc = await _api.ConfirmFiscalPaidAsync(_pendingFiscalDocumentId!);
            // Either a COMPLETED workflow status or a PAID payment status counts as success,
            // compared without case.
            if (string.Equals(doc.WorkflowStatus, "COMPLETED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(doc.PaymentStatus, "PAID", StringComparison.OrdinalIgnoreCase))
            {
                var cashAmt = _pendingFiscalPayments.Where(p => string.Equals(p.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);
                var cardAmt = _pendingFiscalPayments.Where(p => string.Equals(p.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);
                // Stops the background poll first, so it exits through its cancellation path
                // instead of finishing the sale a second time.
                _fiscalWaitCts?.Cancel();
                FinishSuccessfulFiscalSale(cashAmt, cardAmt);
                return;
            }

            Status = "Belge henüz tamamlanamadı — tekrar deneyin veya API loguna bakın.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
            RefreshCartTotals();
        }
    }

    /// <summary>
    /// Resends the same server document to the fiscal device and starts a fresh wait on it; no new
    /// sale is created.
    /// </summary>
    private async Task RetryFiscalPaymentAsync()
    {
        if (Busy || string.IsNullOrEmpty(_pendingFiscalDocumentId)) return;
        var docId = _pendingFiscalDocumentId!;
        // With no stored payments, a zero-amount CASH line is used, so the wait panel still gets a
        // list to work from.
        var payments = _pendingFiscalPayments.Count > 0
            ? _pendingFiscalPayments
            : new List<PaymentLine> { new() { PaymentMethod = "CASH", Amount = 0 } };
        var cardAmt = payments.Where(p => string.Equals(p.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);
        var cashAmt = payments.Where(p => string.Equals(p.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount);

        _fiscalWaitCts?.Cancel();
        Busy = true;
        FiscalHardFail = false;
        FiscalWaitVisible = true;
        FiscalPanelTitle = "Cihaza yeniden gönderiliyor…";
        FiscalPanelHint = "Sepeti yeniden cihaza gönderiyoruz.";
        Status = "ÖKC'ye tekrar gönderiliyor…";
        CommandManager.InvalidateRequerySuggested();

        try
        {
            // If the resend call fails, the wait is never started and the state stays hard-failed,
            // keeping the lock.
            await _api.ResendFiscalPendingAsync(docId);
            await HandleFiscalDeviceWaitAsync(docId, payments, SelectedCashRegister?.Id, null);
        }
        catch (Exception ex)
        {
            FiscalHardFail = true;
            Status = ex.Message;
            FiscalPanelHint = Status + " «ÖKC iptal» kapalı — çift satışı önlemek için iptal edilmedi.";
            Busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Abandons the device step but keeps the POS cart, so items can be added and the sale
    /// submitted again.
    /// </summary>
    private async Task CancelFiscalWaitAsync()
    {
        if (Busy) return;
        // In the hard-fail state the sale is already recorded, so cancelling is refused to avoid a
        // duplicate sale.
        if (FiscalHardFail)
        {
            Status = "Satış zaten kaydedildi — «ÖKC'ye tekrar gönder» veya «Sepeti temizle» kullanın (çift satış önlendi).";
            return;
        }
        var docId = _pendingFiscalDocumentId;
        _fiscalWaitCts?.Cancel();
        Busy = true;
        try
        {
            if (!string.IsNullOrEmpty(docId))
            {
                // If the server-side cancel fails, the method returns with the error while the
                // fiscal state is still set, so the lock remains. The finally block still clears
                // `Busy`.
                try { await _api.CancelFiscalPendingAsync(docId!); }
                catch (Exception ex) { Status = ex.Message; return; }
            }

            ClearFiscalWaitState();
            ShowFiscalCancelledBanner = true;
            OnPropertyChanged(nameof(HasFiscalLock));
            OnPropertyChanged(nameof(CanStartNewSale));
            OnPropertyChanged(nameof(ShowCancelFiscalWait));
            Status = "ÖKC işlemi iptal edildi · POS sepeti duruyor — ürün ekleyip Nakit/Kart ile yeniden gönderin";
            CommandManager.InvalidateRequerySuggested();
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Discards both the device-side pending document and the POS cart, after a warning dialog.
    /// </summary>
    private async Task ReleaseCartAfterFiscalAsync()
    {
        if (!HasFiscalLock || Busy) return;
        var docId = _pendingFiscalDocumentId;
        if (MessageBox.Show(
                "ÖKC sepeti silinir ve POS sepeti temizlenir.\n\nSadece ÖKC'yi iptal edip sepete ürün eklemek istiyorsanız «Hayır» deyip «ÖKC iptal» kullanın.\n\nDevam edilsin mi?",
                "Sepeti temizle", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        _fiscalWaitCts?.Cancel();
        Busy = true;
        try
        {
            if (!string.IsNullOrEmpty(docId))
            {
                // Server cancel errors are swallowed here, so the local cart is cleared even when
                // the device call fails.
                try { await _api.CancelFiscalPendingAsync(docId!); } catch { /* ignore */ }
            }

            // No receipt is printed, because no completed sale exists for this cart.
            ClearCartAfterSale(null, null, printReceipt: false);
            Status = "POS + ÖKC sepeti temizlendi";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Resets all fiscal-wait fields and restores the default panel texts. It also cancels and
    /// disposes the poll token and sets it to null, which releases the fiscal lock.
    /// </summary>
    private void ClearFiscalWaitState()
    {
        _pendingFiscalDocumentId = null;
        _pendingFiscalPayments = new List<PaymentLine>();
        FiscalHardFail = false;
        FiscalWaitVisible = false;
        FiscalPanelTitle = "Cihazda ödeme / fiş bekleniyor";
        FiscalPanelHint = "Sepet cihaza gitti. Ödeme cihaz üzerinde tamamlanınca fiş/e-belge oluşur; durum otomatik kontrol edilir.";
        OnPropertyChanged(nameof(FiscalRetryLabel));
        _fiscalWaitCts?.Cancel();
        _fiscalWaitCts?.Dispose();
        _fiscalWaitCts = null;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The receipt must be printed before `Cart.Clear`, because printing reads the cart lines and
    /// totals. Everything after it returns the screen to a fresh retail sale.
    /// </summary>
    private void ClearCartAfterSale(string? receiptNo = null, IReadOnlyList<PaymentLine>? payments = null, bool printReceipt = true)
    {
        if (printReceipt)
            TryPrintCustomerReceipt(receiptNo, payments);
        ClearFiscalWaitState();
        Cart.Clear();
        SelectedCartLine = null;
        ClearPaymentSplits();
        PaymentAmount = "";
        PaymentPanelVisible = false;
        PaymentPartialMode = false;
        PartialOpen = false;
        DocumentDiscount = 0;
        DocumentDiscountInput = "";
        LineDiscountInput = "";
        IsReturnMode = false;
        ResetToRetailParty();
        FocusBarcodeRequested?.Invoke();
    }

    private void ResetToRetailParty()
    {
        EnsureRetailPartySeed();
        // The retail party is the entry with an empty id; if none is found, the first party is
        // used.
        SelectedParty = Parties.FirstOrDefault(p => string.IsNullOrEmpty(p.Id)) ?? Parties.FirstOrDefault();
    }

    /// <summary>
    /// Inserts the retail entry at the top only when it is missing, so repeated resets never add
    /// duplicates.
    /// </summary>
    private void EnsureRetailPartySeed()
    {
        if (Parties.Any(p => string.IsNullOrEmpty(p.Id))) return;
        Parties.Insert(0, new PartyDto { Id = "", Code = "", Title = "Perakende" });
    }

    /// <summary>
    /// Builds and prints the customer receipt from the current cart when auto-print is enabled in
    /// freshly loaded settings.
    /// </summary>
    private void TryPrintCustomerReceipt(string? receiptNo = null, IReadOnlyList<PaymentLine>? payments = null)
    {
        try
        {
            var settings = SettingsService.Load();
            if (!settings.AutoPrintCustomerReceipt || Cart.Count == 0) return;

            var cash = CashPaid;
            var card = CardPaid;
            // With explicit payments, cash is whatever `FiscalKindFor` classifies as CASH, and
            // everything else counts as card. Example: 50 classified as cash and 30 in another
            // method gives cash 50 and card 30.
            if (payments != null && payments.Count > 0)
            {
                cash = payments.Where(p => CompanyPaymentMethods.FiscalKindFor(p.PaymentMethod, _companySettings) == "CASH").Sum(p => p.Amount);
                card = payments.Sum(p => p.Amount) - cash;
            }
            else if (cash <= 0.009 && card <= 0.009)
            {
                if (PaymentMethodCash) cash = CartTotal;
                else card = CartTotal;
            }

            Services.ReceiptPrintService.PrintCustomerReceipt(new Services.CustomerReceiptModel
            {
                CompanyName = string.IsNullOrWhiteSpace(_companyName) ? "BridaVex" : _companyName!,
                TaxNumber = _companyTaxNumber,
                Title = IsReturnMode ? "İADE FİŞİ" : "MÜŞTERİ FİŞİ",
                ReceiptNumber = receiptNo,
                Cashier = settings.Email,
                RegisterName = SelectedCashRegister?.Name,
                PartyTitle = SelectedParty?.Title,
                Lines = Cart.ToList(),
                Subtotal = CartSubtotal,
                Discount = DocumentDiscount,
                Total = CartTotal,
                CashPaid = cash,
                CardPaid = card,
                Change = Math.Max(0, Math.Round(cash + card - CartTotal, 2)),
                IsReturn = IsReturnMode
            });
        }
        catch { /* yazıcı/fiş hatası satışı bozmasın */ }
    }

    /// <summary>
    /// Used as the owner for the dialogs below; it is null when no application object exists.
    /// </summary>
    private Window? OwnerWindow => Application.Current?.MainWindow;

    /// <summary>
    /// A single dialog offers either holding the current cart (only when it has lines) or restoring
    /// a saved one. Both are blocked during a fiscal lock or busy operation.
    /// </summary>
    private void OpenHeldCart()
    {
        if (HasFiscalLock || Busy) return;
        var result = Views.HeldCartDialog.Prompt(OwnerWindow, canHold: Cart.Count > 0, HeldCartStore.List());
        if (result == null) return;
        if (result.Hold) HoldCart();
        else if (result.Restore != null) RestoreHeldCart(result.Restore);
    }

    private void HoldCart()
    {
        if (Cart.Count == 0 || HasFiscalLock) return;
        // A blank or cancelled name falls back to "Bekleyen" followed by the current HH:mm time.
        var name = Views.PickListDialog.Prompt(OwnerWindow, "Sepeti beklet", "Bekleyen sepet adı", $"Bekleyen {DateTime.Now:HH:mm}") ?? "";
        if (string.IsNullOrWhiteSpace(name)) name = $"Bekleyen {DateTime.Now:HH:mm}";
        // The snapshot copies every line field, so restoring rebuilds identical `CartLine`
        // objects. The party, the document discount and return mode are saved with it.
        HeldCartStore.Save(new HeldCartSnapshot
        {
            Name = name.Trim(),
            PartyId = SelectedParty?.Id,
            PartyTitle = SelectedParty?.Title,
            DocumentDiscount = DocumentDiscount,
            IsReturn = IsReturnMode,
            Lines = Cart.Select(l => new HeldCartLine
            {
                ItemId = l.ItemId,
                ItemVariantId = l.ItemVariantId,
                Name = l.Name,
                DisplayNameOverride = l.DisplayNameOverride,
                IsFreeSale = l.IsFreeSale,
                Code = l.Code,
                Unit = l.Unit,
                UnitCode = l.UnitCode,
                SellByWeight = l.SellByWeight,
                Barcode = l.Barcode,
                UnitPrice = l.UnitPrice,
                TaxRate = l.TaxRate,
                PriceIncludesVat = l.PriceIncludesVat,
                Quantity = l.Quantity,
                DiscountPercent = l.DiscountPercent
            }).ToList()
        });
        // Only the cart, payment and discount state is reset here. The party and return mode are
        // left as they are, and no receipt or fiscal call is made.
        Cart.Clear();
        SelectedCartLine = null;
        ClearPaymentSplits();
        PaymentAmount = "";
        PaymentPanelVisible = false;
        PaymentPartialMode = false;
        PartialOpen = false;
        DocumentDiscount = 0;
        DocumentDiscountInput = "";
        LineDiscountInput = "";
        Status = "Sepet bekletildi: " + name.Trim();
    }

    /// <summary>
    /// With a null argument, the saved carts are listed for picking. Each entry is labeled with its
    /// name, save time, line count and total quantity.
    /// </summary>
    private void RestoreHeldCart(HeldCartSnapshot? pick)
    {
        if (HasFiscalLock) return;
        if (pick == null)
        {
            var held = HeldCartStore.List();
            if (held.Count == 0) { Status = "Bekleyen sepet yok"; return; }
            var picks = held
                .Select(h => (Title: $"{h.Name} · {h.SavedAt:dd.MM HH:mm} · {h.Lines.Count} satır · {h.Lines.Sum(l => l.Quantity):N0} adet", h))
                .ToList();
            pick = Views.PickListDialog.Pick(OwnerWindow, "Bekleyen sepetler", picks);
            if (pick == null) return;
        }

        // Replacing a non-empty cart needs confirmation; declining leaves both the current cart
        // and the snapshot untouched.
        if (Cart.Count > 0 && MessageBox.Show(OwnerWindow, "Mevcut sepet silinip bekleyen sepet yüklenecek. Devam?", "Bekleyen sepet", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Cart.Clear();
        foreach (var line in pick.Lines)
        {
            Cart.Add(new CartLine
            {
                ItemId = line.ItemId,
                ItemVariantId = line.ItemVariantId,
                Name = line.Name,
                DisplayNameOverride = line.DisplayNameOverride,
                IsFreeSale = line.IsFreeSale,
                Code = line.Code,
                Unit = line.Unit,
                UnitCode = line.UnitCode,
                SellByWeight = line.SellByWeight,
                Barcode = line.Barcode,
                UnitPrice = line.UnitPrice,
                TaxRate = line.TaxRate,
                PriceIncludesVat = line.PriceIncludesVat,
                Quantity = line.Quantity,
                DiscountPercent = line.DiscountPercent
            });
        }

        DocumentDiscount = pick.DocumentDiscount;
        DocumentDiscountInput = pick.DocumentDiscount > 0 ? pick.DocumentDiscount.ToString("0.##") : "";
        IsReturnMode = pick.IsReturn;
        if (!string.IsNullOrWhiteSpace(pick.PartyId))
        {
            // The saved party is restored only if it still exists in `Parties`; otherwise the
            // current selection is kept.
            SelectedParty = Parties.FirstOrDefault(p => p.Id == pick.PartyId) ?? SelectedParty;
        }

        ClearPaymentSplits();
        PaymentAmount = "";
        PaymentPanelVisible = false;
        PaymentPartialMode = false;
        PartialOpen = false;
        // The snapshot is deleted once it has been loaded, so the same held cart cannot be
        // restored twice.
        HeldCartStore.Delete(pick.Id);
        Status = "Bekleyen sepet yüklendi: " + pick.Name;
        RefreshCartTotals();
    }
}
