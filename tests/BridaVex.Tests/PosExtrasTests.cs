/*
 * Covers the point-of-sale extras against the shared fixture's API server: shifts, returns,
 * deferred fiscal sales, quick buttons, company payment methods, the settings page and the scale
 * reader. Api builds a client through PosSaleTests.ApiAt, and Deferred and BreadStock let the
 * fiscal test create bread sales and watch its stock move. Server state persists across the
 * collection, so stock checks compare values read before and after. The last two tests also touch
 * local resources: a loopback port with nothing listening, and a settings file naming a serial
 * port that does not exist.
 */
using System.Net;
using System.Net.Sockets;
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.Services.Scales;

namespace BridaVex.Tests;

[Collection("stub")]
public sealed class PosExtrasTests(StubFixture stub)
{
    private ApiClient Api() => PosSaleTests.ApiAt(stub.BaseUrl);

    /// <summary>
    /// Builds a fiscal-deferred card sale of qty breads at 15, paid in full at 15 × qty, so only
    /// the fiscal step is left open.
    /// </summary>
    private static SaleRequest Deferred(double qty) => new()
    {
        CashRegisterId = "kasa-1",
        DeferFiscal = true,
        Payments = [new() { PaymentMethod = "CARD", Amount = 15 * qty }],
        Lines = [new() { ItemId = "itm-ekmek", ItemVariantId = "var-ekmek", Quantity = qty, Unit = "Adet", UnitPrice = 15, TaxRate = 1, PriceIncludesVat = true }]
    };

    /// <summary>
    /// Reads the bread variant's stock from the first 500 balances; Single fails unless it appears
    /// exactly once.
    /// </summary>
    private static async Task<double> BreadStock(ApiClient api) =>
        (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == "var-ekmek").Quantity;

    [Fact]
    public async Task Shift_is_opened_once_per_register_and_closed_once()
    {
        using var api = Api();
        // A fresh register id keeps shifts from other tests out of the way.
        var register = "kasa-" + Guid.NewGuid().ToString("N");
        var shift = await api.EnsureOpenShiftAsync(register, 150);
        Assert.NotNull(shift.OpenedAt);
        // A second call returns the shift already open instead of opening another, even without an
        // opening amount.
        Assert.Equal(shift.Id, (await api.EnsureOpenShiftAsync(register, null)).Id);

        await api.CloseShiftAsync(shift.Id, 300);
        // Closing the same shift twice is refused with the server's message.
        var again = await Assert.ThrowsAsync<ApiException>(() => api.CloseShiftAsync(shift.Id, 300));
        Assert.Equal("Vardiya zaten kapalı.", again.Message);
        // After a close, the next call opens a new shift.
        Assert.NotEqual(shift.Id, (await api.EnsureOpenShiftAsync(register, null)).Id);
    }

    [Fact]
    public async Task Return_lines_are_read_from_the_sale_and_bring_the_stock_back()
    {
        using var api = Api();
        var before = (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == "var-kola-330").Quantity;
        // Four colas at 30 with a 25% line discount come to 4 × 30 × 0.75 = 90, paid in cash.
        var sale = await PosSaleTests.PostKolaSale(api, 4, [new() { PaymentMethod = "CASH", Amount = 90 }], lineDiscount: 25);

        Assert.Contains(await api.GetDocumentsAsync("SALES", 100), d => d.Id == sale.DocumentId);
        var line = (await api.GetDocumentAsync(sale.DocumentId)).Lines.Single();
        // The stored line keeps the sale's values, which is what a return is built from.
        Assert.Equal(("itm-kola", "var-kola-330", "Kola", 4.0, 30.0, 20.0, true, 25.0),
            (line.ItemId, line.ItemVariantId, line.Item?.Name, line.Quantity, line.UnitPrice, line.TaxRate, line.PriceIncludesVat, line.DiscountPercent));

        // Returning the same four colas brings stock back to its starting value.
        await PosSaleTests.PostKolaSale(api, 4, [new() { PaymentMethod = "CASH", Amount = 90 }], isReturn: true, lineDiscount: 25);
        Assert.Equal(before, (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == "var-kola-330").Quantity);
    }

    [Fact]
    public async Task Fiscal_state_follows_send_sync_confirm_resend_and_cancel()
    {
        using var api = Api();
        var sale = await api.CreateSaleAsync(Deferred(2));
        var id = sale.GetProperty("id").GetString()!;
        Assert.StartsWith("SAT-", sale.GetProperty("documentNumber").GetString());
        // A deferred sale is stored, but it waits on the fiscal step.
        Assert.Equal("PENDING_FISCAL", (await api.GetDocumentAsync(id)).WorkflowStatus);
        Assert.Contains(await api.GetPendingDocumentsAsync(), d => d.Id == id);

        var sent = await api.SendFiscalSaleAsync(id, "kasa-1", null); // no active device at the register
        Assert.False(sent.Success);
        Assert.NotNull(sent.ErrorMessage);
        // Resend is refused for this document.
        await Assert.ThrowsAsync<ApiException>(() => api.ResendFiscalPendingAsync(id));
        await api.SyncOdealDocumentAsync(id, default);
        var failed = await api.GetDocumentAsync(id);
        // After the sync, both the workflow and the payment status show failure.
        Assert.Equal(("FISCAL_FAILED", "FAILED"), (failed.WorkflowStatus, failed.PaymentStatus));

        // Confirming payment by hand completes the sale, which can then no longer be cancelled.
        var paid = await api.ConfirmFiscalPaidAsync(id);
        Assert.Equal(("COMPLETED", "PAID"), (paid.WorkflowStatus, paid.PaymentStatus));
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.CancelFiscalPendingAsync(id));
        Assert.Equal("Tamamlanmış satış iptal edilemez.", refused.Message);

        var stock = await BreadStock(api);
        var other = (await api.CreateSaleAsync(Deferred(3))).GetProperty("id").GetString()!;
        // Stock drops as soon as the deferred sale is created, before any fiscal step.
        Assert.Equal(stock - 3, await BreadStock(api));
        // Cancelling a pending sale restores that stock and removes the sale from the pending
        // list.
        await api.CancelFiscalPendingAsync(other);
        Assert.Equal("CANCELLED", (await api.GetDocumentAsync(other)).WorkflowStatus);
        Assert.Equal(stock, await BreadStock(api));
        Assert.DoesNotContain(await api.GetPendingDocumentsAsync(), d => d.Id == other);
    }

    [Fact]
    public async Task Quick_buttons_come_with_their_items_and_an_assigned_button_is_kept()
    {
        using var api = Api();
        var group = (await api.GetQuickButtonGroupsAsync()).Single(g => g.Id == "grp-1");
        var kola = group.Buttons.Single(b => b.Id == "btn-2");
        Assert.Equal(("Kola", "var-kola-330"), (kola.Item?.Name, kola.ItemVariant?.Id));

        // The new button is appended at the end of the group, with its variant's sale price filled
        // in.
        var added = await api.AddQuickButtonAsync("grp-1", new PosQuickButtonDto { ItemId = "itm-kola", ItemVariantId = "var-kola-1l", Label = "Kola 1 L" });
        var last = (await api.GetQuickButtonGroupsAsync()).Single(g => g.Id == "grp-1").Buttons.Last();
        Assert.Equal((added.Id, "Kola 1 L", 55.0), (last.Id, last.Label, last.ItemVariant?.SalePrice));
        // An unknown group id is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.AddQuickButtonAsync("yok", new PosQuickButtonDto { ItemId = "itm-kola" }));
    }

    [Fact]
    public async Task Company_payment_methods_parse_and_book_by_fiscal_kind()
    {
        using var api = Api();
        var company = await api.GetCurrentCompanyAsync();
        Assert.Equal(("BridaVex Market", "1234567890"), (company.Name, company.TaxNumber));
        // Parse reads the payment methods from the company settings, and codes keep their case.
        var methods = CompanyPaymentMethods.Parse(company.Settings).ToList();
        Assert.Equal(["CASH", "CARD", "yemek-karti"], methods.Select(m => m.Code));
        // The code lookup ignores case.
        Assert.Equal("MEAL_CARD", CompanyPaymentMethods.FiscalKindFor("YEMEK-KARTI", company.Settings));
        // An unknown code such as "cek" falls back to CARD, and with null settings CASH still maps
        // to CASH.
        Assert.Equal("CARD", CompanyPaymentMethods.FiscalKindFor("cek", company.Settings));
        Assert.Equal("CASH", CompanyPaymentMethods.FiscalKindFor("CASH", null));
        // No section: cash and card only.
        Assert.All(CompanyPaymentMethods.Parse(null), m => Assert.True(m.IsSystem));
    }

    [Fact]
    public void Settings_page_keeps_the_label_printer_and_passes_sizes_to_the_sale_screen()
    {
        using var api = Api();
        // The sale screen's ReloadSettings fills both callback slots, so saving the page updates
        // the screen's button width.
        var pos = PosSaleTests.SaleScreen(api);
        var page = new PosSettingsViewModel(api, pos.ReloadSettings, pos.ReloadSettings)
        {
            LabelPrinterName = " Zebra GK420 ",
            LabelCopies = 0
        };
        // A fresh settings file shows the sale screen's size, and saving other settings keeps it.
        Assert.Equal("M", page.ButtonSize);
        // Saving trims the printer name and raises a copy count of 0 to 1, as the reload below
        // shows; size M gives buttons 124 wide.
        page.SaveCommand.Execute(null);
        Assert.Equal(124, pos.QuickButtonWidth);
        page.ButtonSize = "L";
        // Size L gives buttons 148 wide.
        page.SaveCommand.Execute(null);

        var again = new PosSettingsViewModel(api);
        Assert.Equal(("Zebra GK420", 1, "L"), (again.LabelPrinterName, again.LabelCopies, again.ButtonSize));
        // The API address saved earlier survives the page's save.
        Assert.Equal(stub.BaseUrl, SettingsService.Load().ApiBaseUrl);
        Assert.Equal(148, pos.QuickButtonWidth);
    }

    [Fact]
    public async Task Api_test_answers_from_the_stand_in_and_fails_on_a_closed_port()
    {
        using var api = Api();
        Assert.True((await api.HealthAsync()).Ok);

        // Binding port 0 and then stopping leaves a port number that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var closed = PosSaleTests.ApiAt(ClientNetworkHelper.BuildBaseUrl("127.0.0.1", port));
        await Assert.ThrowsAsync<HttpRequestException>(() => closed.HealthAsync());
    }

    [Fact]
    public async Task Scale_lines_are_read_and_a_missing_port_is_reported()
    {
        // ST marks a stable reading; the weight is read in kg from the padded field.
        Assert.True(ScaleDriverDescriptor.TryParse("ST,GS,   0.750kg", out var kg, out var stable));
        Assert.Equal((0.75, true), (kg, stable));
        // US marks an unstable reading, and grams are converted: 1250 g → 1.25 kg.
        Assert.True(ScaleDriverDescriptor.TryParse("US,GS, 1250 g", out kg, out stable));
        Assert.Equal((1.25, false), (kg, stable));
        Assert.False(ScaleDriverDescriptor.TryParse("ERR", out _, out _));
        // An unknown driver name falls back to generic.
        Assert.Equal("generic", ScaleDriverRegistry.Normalize("bilinmeyen"));

        var settings = SettingsService.Load();
        settings.ScalePortName = "/dev/bridavex-yok";
        SettingsService.Save(settings);
        // Instance is shared, so ReloadSettings is needed before it sees the port just saved.
        var scale = ScaleReaderService.Instance;
        scale.ReloadSettings();
        // Opening the port fails, returns false and leaves an error message.
        Assert.False(await scale.ReconnectAsync());
        Assert.NotNull(scale.LastError);
    }
}
