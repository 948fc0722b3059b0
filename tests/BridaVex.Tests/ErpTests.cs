/*
 * Drives the ERP client's calls and view models against the in-memory server whose address the
 * fixture exposes, with a few view-model and settings checks that need no server at all. Each test
 * builds its own client through Api, then posts documents, stock movements, e-document accounts,
 * units and platform mappings and reads them back through the same client. The server's data
 * outlives a test, so tests read a balance or count before acting and assert on the difference,
 * and give titles and codes a random suffix through Unique. Trade and SaveAccount build the
 * requests that several tests reuse.
 */
using System.Text.Json;
using BridaVex.Erp.ViewModels;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Tests;

/// <summary>ERP work below the WPF line: the calls its view models make, against the stand-in.</summary>
[Collection("stub")]
public sealed class ErpTests(StubFixture stub)
{
    /// <summary>
    /// Each call gives a fresh client aimed at the fixture's base URL; tests dispose it with using.
    /// </summary>
    private ApiClient Api()
    {
        var api = new ApiClient();
        api.Configure(stub.BaseUrl, null);
        return api;
    }

    /// <summary>
    /// Appends six hex characters of a new GUID after a space, e.g. "Ticaret 3f9a1c", so titles and
    /// codes stay distinct when the shared server already holds earlier runs' data.
    /// </summary>
    private static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Single throws unless the variant appears exactly once among the first 500 balances, so a
    /// missing variant fails the test here rather than reading as zero.
    /// </summary>
    private static async Task<double> Balance(ApiClient api, string variantId) =>
        (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == variantId).Quantity;

    /// <summary>
    /// One-line trade request for the same item and variant at unit price 40 and tax rate 10, dated
    /// today as yyyy-MM-dd; side chooses sales or purchase, and allowNegative lets a sale go
    /// through with too little stock.
    /// </summary>
    private static TradeDocumentRequest Trade(string side, string? partyId, double quantity, bool allowNegative = false) => new()
    {
        Side = side,
        PartyId = partyId,
        Date = DateTime.Today.ToString("yyyy-MM-dd"),
        AllowNegativeStock = allowNegative,
        Lines = [new TradeLineRequest { ItemId = "itm-domates", ItemVariantId = "var-domates", Quantity = quantity, Unit = "Kg", UnitPrice = 40, TaxRate = 10 }]
    };

    /// <summary>
    /// The user name goes in as the API key, so tests can find it again in the account's
    /// connection-test message; the extra config carries the series and environment that sending
    /// and testing depend on.
    /// </summary>
    private static async Task<InvoiceIntegratorConfigDto> SaveAccount(ApiClient api, string user, string? id = null)
    {
        var request = new InvoiceIntegratorRequest
        {
            Provider = "DOGAN", BaseUrl = "https://efaturatest.doganedonusum.com", ApiKey = user, ApiSecret = "gizli", IsActive = true,
            ExtraConfig = new { environment = "test", gbAlias = "urn:mail:defaultgb@test", efaturaSeri = "TST", earsivSeri = "ARS" }
        };
        // With no id the account is created; with an id the same request updates that account.
        return id is null ? await api.CreateInvoiceIntegratorAsync(request) : await api.UpdateInvoiceIntegratorAsync(id, request);
    }

    [Fact]
    public void Every_hub_tile_navigates_with_its_own_key_to_a_page_of_the_shell()
    {
        // The client is never configured, because tile commands only call back into the shell and
        // post nothing.
        var hub = new ReportsViewModel(new ApiClient());
        var opened = new List<string>();
        // The callback stands in for the shell's navigation, so each executed command leaves its
        // key in opened.
        hub.AttachHomeHub(opened.Add);
        foreach (var tile in hub.HubTiles)
            tile.Command.Execute(tile.ModuleKey);
        foreach (var tile in hub.ReportCatalog)
            tile.Command.Execute(tile.SectionKey);

        // The order must match too, so each tile passes its own key rather than another tile's.
        Assert.Equal(hub.HubTiles.Select(t => t.ModuleKey).Concat(hub.ReportCatalog.Select(t => t.SectionKey)), opened);
        Assert.Equal(10, opened.Distinct().Count());
        // Every key a tile opens must be a key of the main window's menu, or the tile would lead
        // nowhere.
        var shellKeys = new MainViewModel().Menu.Select(m => m.Key).ToList();
        Assert.All(opened, key => Assert.Contains(key, shellKeys));
    }

    [Fact]
    public async Task Stock_movements_change_the_balance_and_the_dialog_refuses_a_quantity_not_above_zero()
    {
        using var api = Api();
        var before = await Balance(api, "var-sut");
        await api.CreateStockMovementAsync(new StockMovementRequest { ItemId = "itm-sut", ItemVariantId = "var-sut", Quantity = 10, MovementType = "IN" });
        await api.CreateStockMovementAsync(new StockMovementRequest { ItemId = "itm-sut", ItemVariantId = "var-sut", Quantity = 2.5, MovementType = "OUT" });
        // 10 in and 2.5 out give a net +7.5, compared to three decimals to absorb floating-point
        // error.
        Assert.Equal(before + 7.5, await Balance(api, "var-sut"), 3);

        // The dialog refuses what is not a quantity above zero before it posts anything.
        var dialog = new StockMovementViewModel(api, (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == "var-sut"), false, null);
        // Zero is a number but not above zero, so it is refused with one message.
        dialog.QuantityText = "0";
        dialog.SaveCommand.Execute(null);
        Assert.Equal("Miktar 0'dan büyük olmalı", dialog.Status);
        // Text that does not parse as a number is refused with a different message than zero.
        dialog.QuantityText = "iki";
        dialog.SaveCommand.Execute(null);
        Assert.Equal("Geçerli miktar girin", dialog.Status);
    }

    [Fact]
    public async Task Orders_dispatches_and_purchase_invoices_are_numbered_listed_back_and_move_stock_as_their_kind_says()
    {
        using var api = Api();
        var party = await api.CreatePartyAsync(new PartyDto { Title = Unique("Ticaret") });
        var stock = await Balance(api, "var-domates");

        // Orders move no stock; only the dispatches, the purchase with UpdateStock and the sale
        // count toward the balance checked below.
        var salesOrder = await api.CreateTradeOrderAsync(Trade("SALES", party.Id, 2));
        var purchaseOrder = await api.CreateTradeOrderAsync(Trade("PURCHASE", party.Id, 2));
        var salesDispatch = await api.CreateTradeDispatchAsync(Trade("SALES", party.Id, 3));
        var purchaseDispatch = await api.CreateTradeDispatchAsync(Trade("PURCHASE", party.Id, 5));
        var purchase = await api.CreatePurchaseDocumentAsync(new PurchaseDocumentRequest
        {
            PartyId = party.Id, DocumentNumber = Unique("A").Replace(" ", "-"), UpdateStock = true,
            Lines = [new PurchaseLineRequest { ItemId = "itm-domates", ItemVariantId = "var-domates", Quantity = 10, UnitPrice = 30, TaxRate = 1 }]
        });

        // The sales invoice screen posts a sale and reads its number from the raw answer.
        var sale = await api.CreateSaleAsync(new SaleRequest
        {
            PartyId = party.Id, OrderSource = "ERP", OnAccount = true,
            Lines = [new SaleLineRequest { ItemId = "itm-domates", ItemVariantId = "var-domates", Quantity = 1, Unit = "Kg", UnitPrice = 45, TaxRate = 1, PriceIncludesVat = true }]
        });
        // The sale answer is raw JSON, so its documentNumber property is read and the matching
        // document fetched from the last 50 sales.
        var salesInvoice = (await api.GetDocumentsAsync("SALES", 50)).Single(d => d.DocumentNumber == sale.GetProperty("documentNumber").GetString());

        Assert.StartsWith("SSP-", salesOrder.DocumentNumber);
        // Dispatches are created OPEN, awaiting conversion to an invoice.
        Assert.Equal("OPEN", purchaseDispatch.WorkflowStatus);
        // Prices are net: 2 × 40 + 10 % VAT.
        Assert.Equal(88, salesOrder.GrandTotal);
        // 10 × 30 = 300 net plus 1 % VAT = 303.
        Assert.Equal(303, purchase.GrandTotal);
        // Sales dispatch -3, purchase dispatch +5, purchase invoice +10, sale -1; the two orders
        // add nothing.
        Assert.Equal(stock - 3 + 5 + 10 - 1, await Balance(api, "var-domates"), 3);
        // Each document must be listed back under its own type and carry the party it was posted
        // for.
        foreach (var (type, doc) in new[] { ("SALES_ORDER", salesOrder), ("PURCHASE_ORDER", purchaseOrder), ("SALES_DISPATCH", salesDispatch),
                     ("PURCHASE_DISPATCH", purchaseDispatch), ("PURCHASE", purchase), ("SALES", salesInvoice) })
            Assert.Equal(party.Title, (await api.GetDocumentsAsync(type, 50)).Single(d => d.Id == doc.Id).Party?.Title);

        // A dispatch of 100000 exceeds the balance and is refused with a message that names the
        // item.
        var shortage = await Assert.ThrowsAsync<ApiException>(() => api.CreateTradeDispatchAsync(Trade("SALES", party.Id, 100000)));
        Assert.Contains("Domates", shortage.Message);
        // The same kind of sale passes once negative stock is allowed.
        Assert.Equal("OPEN", (await api.CreateTradeDispatchAsync(Trade("SALES", party.Id, 1, allowNegative: true))).WorkflowStatus);
    }

    [Fact]
    public async Task An_order_converts_to_a_dispatch_then_an_invoice_that_counts_in_the_days_sales_and_cancelling_gives_stock_back()
    {
        using var api = Api();
        var today = DateTime.Today;
        // From midnight today to one second before midnight tomorrow, so the range covers the
        // whole day.
        var salesBefore = await api.GetPosReportRangeAsync(today, today.AddDays(1).AddSeconds(-1));
        var stock = await Balance(api, "var-domates");
        var order = await api.CreateTradeOrderAsync(Trade("SALES", null, 4));

        // The order has no party, yet it still converts; the dispatch carries the order's single
        // line and quantity.
        var dispatch = await api.ConvertDocumentAsync(order.Id, new ConvertDocumentRequest { Target = "DISPATCH", OnAccount = true });
        Assert.Equal("SALES_DISPATCH", dispatch.DocumentType);
        Assert.Equal(4, Assert.Single(dispatch.Lines).Quantity);
        // Converting marks the order COMPLETED, so converting it a second time fails.
        Assert.Equal("COMPLETED", (await api.GetDocumentAsync(order.Id)).WorkflowStatus);
        await Assert.ThrowsAsync<ApiException>(() => api.ConvertDocumentAsync(order.Id, new ConvertDocumentRequest { Target = "INVOICE" }));

        var invoice = await api.ConvertDocumentAsync(dispatch.Id, new ConvertDocumentRequest { Target = "INVOICE", OnAccount = true });
        Assert.Equal("SALES", invoice.DocumentType);
        Assert.Equal(stock - 4, await Balance(api, "var-domates"), 3);
        // The invoice counts once in the day's report, adding its grand total to the sales total.
        var salesAfter = await api.GetPosReportRangeAsync(today, today.AddDays(1).AddSeconds(-1));
        Assert.Equal(salesBefore.SalesCount + 1, salesAfter.SalesCount);
        Assert.Equal(salesBefore.SalesTotal + invoice.GrandTotal, salesAfter.SalesTotal, 2);

        // The invoice took no stock of its own; cancelling the dispatch gives its stock back and reopens the order.
        await api.CancelTradeDocumentAsync(invoice.Id, false);
        Assert.Equal(stock - 4, await Balance(api, "var-domates"), 3);
        var cancelled = await api.CancelTradeDocumentAsync(dispatch.Id, false);
        Assert.Equal("CANCELLED", cancelled.WorkflowStatus);
        Assert.Equal(stock, await Balance(api, "var-domates"), 3);
        // Cancelling the dispatch returns the order to OPEN, so it can be converted again.
        Assert.Equal("OPEN", (await api.GetDocumentAsync(order.Id)).WorkflowStatus);
        // A document already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<ApiException>(() => api.CancelTradeDocumentAsync(dispatch.Id, false));
    }

    [Fact]
    public async Task Sending_an_e_document_picks_the_type_from_the_tax_number_and_records_it_on_the_document()
    {
        using var api = Api();
        await SaveAccount(api, "gonderen");
        var company = await api.CreatePartyAsync(new PartyDto { Title = Unique("Kurum"), TaxNumber = "1234567890" });
        // Each invoice comes straight from an order with negative stock allowed, so the balance
        // left by earlier tests cannot make it fail.
        async Task<DocumentDto> Invoice(string? partyId)
        {
            var order = await api.CreateTradeOrderAsync(Trade("SALES", partyId, 1));
            return await api.ConvertDocumentAsync(order.Id, new ConvertDocumentRequest { Target = "INVOICE", OnAccount = true, AllowNegativeStock = true });
        }

        var toCompany = await Invoice(company.Id);
        var sent = await api.SendEdonusumAsync(toCompany.Id, null);
        // The party has a ten-digit tax number, and the type chosen for it is EFATURA.
        Assert.Equal("EFATURA", sent.EdonusumType);
        // The invoice id joins the account's e-invoice series, the current year and nine digits.
        Assert.Matches($"^TST{DateTime.Now.Year}\\d{{9}}$", sent.InvoiceId);
        var stored = await api.GetDocumentAsync(toCompany.Id);
        // The document keeps the type, the SENT status and the UUID returned by the send.
        Assert.Equal(("EFATURA", "SENT", sent.Uuid), (stored.EdonusumType, stored.EdonusumStatus, stored.GibUuid));
        // A document already sent cannot be sent again.
        await Assert.ThrowsAsync<ApiException>(() => api.SendEdonusumAsync(toCompany.Id, null));

        var anonymous = await Invoice(null);
        // Forcing EFATURA on an invoice with no party is refused, with a message naming the
        // missing tax number.
        var forced = await Assert.ThrowsAsync<ApiException>(() => api.SendEdonusumAsync(anonymous.Id, "EFATURA"));
        Assert.Contains("VKN", forced.Message);
    }

    [Fact]
    public async Task The_inbox_pull_brings_each_incoming_invoice_once_as_a_received_purchase()
    {
        using var api = Api();
        await SaveAccount(api, "gelen");
        var first = await api.PullEdonusumInboxAsync(true);
        var second = await api.PullEdonusumInboxAsync(true);

        // The first pull fetches two invoices and creates both; the second fetches the same two
        // and skips them, so nothing is imported twice.
        Assert.Equal((2, 2, 0), (first.Fetched, first.Created, first.Skipped));
        Assert.Equal((2, 0, 2), (second.Fetched, second.Created, second.Skipped));
        var received = (await api.GetDocumentsAsync("PURCHASE", 100)).Where(d => d.EdonusumStatus == "RECEIVED").ToList();
        Assert.Equal(2, received.Count);
        // The received purchase keeps the incoming invoice's number and its sender as party.
        Assert.Contains(received, d => d.DocumentNumber == "TDR2025000000041" && d.Party?.Title == "Anadolu Gıda Toptan A.Ş.");
        // The pull also creates each sender as a party, findable by name with its tax number.
        Assert.Contains(await api.GetPartiesAsync("Serin İçecek"), p => p.TaxNumber == "7890054321");
    }

    [Fact]
    public async Task The_e_invoice_account_is_saved_with_its_extra_config_tested_updated_and_deleted()
    {
        using var api = Api();
        var created = await SaveAccount(api, "hesap");
        var listed = (await api.GetInvoiceIntegratorsAsync()).Single(i => i.Id == created.Id);
        // ExtraConfig comes back as a JSON string, so it is parsed to read gbAlias.
        using (var extra = JsonDocument.Parse(listed.ExtraConfig!))
            Assert.Equal("urn:mail:defaultgb@test", extra.RootElement.GetProperty("gbAlias").GetString());
        Assert.Contains("hesap (test)", (await api.TestInvoiceIntegratorAsync(created.Id)).Message);

        // The update sends no secret, so the next connection test is refused.
        await api.UpdateInvoiceIntegratorAsync(created.Id, new InvoiceIntegratorRequest { Provider = "DOGAN", BaseUrl = listed.BaseUrl, ApiKey = "hesap" });
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.TestInvoiceIntegratorAsync(created.Id));
        Assert.Contains("şifre", refused.Message);

        await api.DeleteInvoiceIntegratorAsync(created.Id);
        Assert.DoesNotContain(await api.GetInvoiceIntegratorsAsync(), i => i.Id == created.Id);
    }

    [Fact]
    public async Task Units_are_created_deactivated_and_listed_by_state_with_unique_codes()
    {
        using var api = Api();
        var code = Unique("PK").Replace(" ", "");
        var unit = await api.CreateUnitAsync(new UnitDefinitionRequest { Code = code, Name = "Paket", Kind = "PIECE", IsActive = true });
        // The same code in lower case is refused, so codes are compared ignoring case.
        await Assert.ThrowsAsync<ApiException>(() => api.CreateUnitAsync(new UnitDefinitionRequest { Code = code.ToLowerInvariant(), IsActive = true }));

        var updated = await api.UpdateUnitAsync(unit.Id, new UnitDefinitionRequest { Code = code, Name = "Paket", Kind = "PIECE", Decimals = 2, IsActive = false });
        Assert.Equal((2, false), (updated.Decimals, updated.IsActive));
        // A deactivated unit is left out unless inactive units are asked for.
        Assert.DoesNotContain(await api.GetUnitsAsync(includeInactive: false), u => u.Id == unit.Id);
        Assert.Contains(await api.GetUnitsAsync(includeInactive: true), u => u.Id == unit.Id);
    }

    [Fact]
    public async Task Platform_mappings_list_only_the_last_selected_platform_and_a_failed_load_shows_its_error()
    {
        using var api = Api();
        var first = await api.CreateExternalPlatformAsync(new() { Name = Unique("Trendyol"), Type = "TRENDYOL_YEMEK" });
        var second = await api.CreateExternalPlatformAsync(new() { Name = Unique("Getir"), Type = "GETIRYEMEK" });
        await api.SavePlatformMappingAsync(new() { PlatformId = first.Id, ItemId = "itm-kola", ExternalItemId = "TY-1" });
        await api.SavePlatformMappingAsync(new() { PlatformId = second.Id, ItemId = "itm-kola", ExternalItemId = "GY-1" });

        // The second selection comes before the first one's answer.
        var page = new PlatformsViewModel(api) { SelectedPlatform = first };
        page.SelectedPlatform = second;
        // Waits up to 100 × 20 ms = 2 s for the first mappings, then 300 ms more so a late answer
        // for the first platform would have time to overwrite them.
        for (var i = 0; i < 100 && page.Mappings.Count == 0; i++)
            await Task.Delay(20);
        await Task.Delay(300);
        Assert.Equal("GY-1", Assert.Single(page.Mappings).ExternalItemId);

        // Binding to port 0 obtains a free port; stopping the listener leaves nothing listening
        // there, so a client aimed at it fails to connect.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var closed = PosSaleTests.ApiAt(ClientNetworkHelper.BuildBaseUrl("127.0.0.1", port));
        var offline = new PlatformsViewModel(closed) { SelectedPlatform = first };
        // Polls up to 250 × 20 ms = 5 s for the failed load to put its error in Status.
        for (var i = 0; i < 250 && offline.Status == ""; i++)
            await Task.Delay(20);
        Assert.NotEqual("", offline.Status);
        Assert.Empty(offline.Mappings);
    }

    [Fact]
    public void Company_settings_sections_replace_only_their_own_key_and_parse_with_their_defaults()
    {
        // Settings as loaded: another screen's section, and a code series section with a blank id
        // and an upper-case binding key.
        var loaded = JsonSerializer.SerializeToElement(new
        {
            receipt = new { footer = "Teşekkürler" },
            codeSeries = new { series = new[] { new { id = "", prefix = "X" }, new { id = "hzm", prefix = "HZM" } }, bindings = new Dictionary<string, string> { ["ITEM"] = "hzm" } }
        });
        // The blank-id entry is absent from the result while the series stk and car lead it; the
        // upper-case ITEM binding is read as item, and the party binding falls back to car.
        var series = CompanyCodeSeriesSettings.Parse(loaded);
        Assert.Equal(["stk", "car", "hzm"], series.Series.Select(s => s.Id));
        Assert.Equal(("hzm", "car"), (series.Bindings["item"], series.Bindings["party"]));
        // With no scale section, parsing gives the defaults 27,29 and WEIGHT.
        Assert.Equal(("27,29", "WEIGHT"), (CompanyScaleSettings.Parse(loaded).Prefixes, CompanyScaleSettings.Parse(loaded).Mode));

        // Merging trims " 28 " to "28" and, like the payment-method merge after it, keeps the
        // receipt and code-series sections untouched.
        var merged = CompanyScaleSettings.Merge(loaded, " 28 ", "PRICE");
        merged = CompanyPaymentMethods.Merge(merged, [new PosPaymentMethodOption { Code = CompanyPaymentMethods.SlugFromLabel("Havale / EFT"), FiscalKind = "CARD", Sort = 3 }]);
        Assert.Equal("Teşekkürler", merged.GetProperty("receipt").GetProperty("footer").GetString());
        Assert.Equal("hzm", CompanyCodeSeriesSettings.Parse(merged).Bindings["item"]);
        Assert.Equal(("28", "PRICE"), (CompanyScaleSettings.Parse(merged).Prefixes, CompanyScaleSettings.Parse(merged).Mode));
        // The slug of the label is havale-eft, and it follows the CASH and CARD methods.
        Assert.Equal(["CASH", "CARD", "havale-eft"], CompanyPaymentMethods.Parse(merged).Select(m => m.Code));
    }
}
