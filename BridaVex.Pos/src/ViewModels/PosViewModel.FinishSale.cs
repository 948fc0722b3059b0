/*
 * Records the current cart as a sale through the API. When the sale is not on account and the
 * MOD_FISCAL_DEVICE license is enabled, it then sends the saved sale to the fiscal device in a
 * second call. Depending on that result, it clears the cart, waits for the device, or enters the
 * hard-fail state. `Busy` and `Status` are shared with the view throughout, and `HasFiscalLock`
 * blocks any new submission while a previous sale is unresolved.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using BridaVex.Licensing;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed partial class PosViewModel : ViewModelBase
{
    public async Task FinishSaleAsync(bool onAccount, List<PaymentLine>? payments)
    {
        // While a fiscal lock is active, the method returns before touching the cart or `Busy`.
        // `FiscalHardFail` picks the message: the sale is already saved but the receipt failed, or
        // the device is still waiting for payment or receipt.
        if (HasFiscalLock)
        {
            Status = FiscalHardFail
                ? "Bu satış zaten kaydedildi — «ÖKC'ye tekrar gönder» veya «Sepeti temizle» kullanın."
                : "Cihazda ödeme/fiş bekleniyor — «Cihaza tekrar gönder» veya «Sepeti temizle» kullanın.";
            return;
        }

        Busy = true;
        Status = onAccount ? "Cari hesap kaydediliyor..." : "Satış kaydediliyor...";
        try
        {
            // The fiscal path needs both a non-on-account sale and the licensed module. The same
            // flag is sent as `DeferFiscal`, so the fiscal step runs separately after the sale
            // exists.
            var mockFiscal = !onAccount && _licenseState.IsEnabled("MOD_FISCAL_DEVICE");
            var drawerId = SelectedCashRegister?.Id;
            var fiscalDevice = SelectedCashRegister?.FiscalDevice;
            // A missing or inactive device gives a null device id, so the fiscal send then carries
            // only the drawer id.
            var fiscalDeviceId = fiscalDevice is { IsActive: true } ? fiscalDevice.Id : null;
            // Blank variant and party ids become null. An on-account sale sends an empty payment
            // list and ignores `payments`.
            var request = new SaleRequest
            {
                Lines = Cart.Select(l => new SaleLineRequest
                {
                    ItemId = l.ItemId,
                    ItemVariantId = string.IsNullOrWhiteSpace(l.ItemVariantId) ? null : l.ItemVariantId,
                    Quantity = l.Quantity,
                    Unit = l.Unit,
                    UnitPrice = l.UnitPrice,
                    TaxRate = l.TaxRate,
                    LineTotal = l.LineTotal,
                    PriceIncludesVat = l.PriceIncludesVat,
                    DiscountPercent = l.DiscountPercent
                }).ToList(),
                Payments = onAccount ? new List<PaymentLine>() : payments,
                PartyId = string.IsNullOrWhiteSpace(SelectedParty?.Id) ? null : SelectedParty.Id,
                Discount = DocumentDiscount,
                ShiftId = _currentShiftId,
                IsReturn = IsReturnMode,
                AllowNegativeStock = _settings.AllowNegativeStock,
                DeferFiscal = mockFiscal,
                CashRegisterId = drawerId,
                OnAccount = onAccount
            };
            var sale = await _api.CreateSaleAsync(request);
            // The id is read from the `"id"` property of the response JSON. If it is absent, the
            // fiscal branch is skipped and the sale is treated as plainly completed.
            var saleId = sale.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;

            if (mockFiscal && !string.IsNullOrEmpty(saleId))
            {
                Status = "ÖKC'ye gönderiliyor...";
                var fiscalResult = await _api.SendFiscalSaleAsync(saleId, drawerId, fiscalDeviceId);
                if (!fiscalResult.Success)
                {
                    // If the device reports no message of its own, a default text is used stating
                    // that the sale was saved but no receipt was printed.
                    EnterFiscalHardFail(saleId, payments, fiscalResult.ErrorMessage
                        ?? "Mali cihaz hatası — satış kaydedildi, fiş yazdırılamadı");
                }
                else if (fiscalResult.Pending == true || fiscalResult.FiscalData?.Pending == true)
                {
                    // `Busy` is cleared before the wait handler runs. Pending counts whether it is
                    // flagged on the result or on its fiscal data.
                    Busy = false;
                    await HandleFiscalDeviceWaitAsync(saleId, payments, drawerId, fiscalDeviceId);
                }
                else
                {
                    ClearCartAfterSale(fiscalResult.FiscalData?.ReceiptNo, payments);
                    var receiptNo = fiscalResult.FiscalData?.ReceiptNo;
                    // For example, an all-cash return with receipt 42 shows "Nakit iade tamamlandı
                    // · Fiş 42". A mixed-payment sale without a receipt number shows the fiscal
                    // completion text.
                    var cashOnly = payments.All(p =>
                        string.Equals(p.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase));
                    var saleLabel = request.IsReturn ? "İade" : "Satış";
                    Status = cashOnly
                        ? receiptNo != null
                            ? $"Nakit {saleLabel.ToLowerInvariant()} tamamlandı · Fiş {receiptNo}"
                            : $"Nakit {saleLabel.ToLowerInvariant()} tamamlandı"
                        : receiptNo != null
                            ? $"{saleLabel} tamamlandı · Fiş {receiptNo}"
                            : $"{saleLabel} ve fiscal işlem tamamlandı";
                }
            }
            else
            {
                // The mode is captured before the cart is cleared, so the message reflects the
                // mode the sale was submitted in.
                var wasReturn = IsReturnMode;
                ClearCartAfterSale(payments: payments);
                Status = wasReturn ? "İade tamamlandı" : "Satış tamamlandı";
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from the API calls, is shown as the raw exception
            // message, and the cart is left as it was.
            Status = ex.Message;
        }
        finally
        {
            // This runs on every path past the lock check, so totals are recomputed whether the
            // sale succeeded or failed.
            Busy = false;
            RefreshCartTotals();
        }
    }
}
