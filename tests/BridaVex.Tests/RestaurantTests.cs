/*
 * Drives the restaurant, kitchen and marketplace-order endpoints through ApiClient against the
 * shared stub server. It follows a tab from opening on a table through its lines, kitchen
 * statuses, moves and merges to closing into a sale. Each test creates its own tables with random
 * codes, since the server's data is shared across the whole collection. The tests rely on the
 * seeded items, cash register kasa-1 and platform orders TY-10001, po-2 and po-3. Results are read
 * back through the list endpoints, so each step's effect on tables, stock, the kitchen queue and
 * documents is checked.
 */
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Services;

namespace BridaVex.Tests;

/// <summary>
/// The calls the restaurant screen makes (its view model needs a WPF dispatcher), against the stand-in.
/// </summary>
[Collection("stub")]
public sealed class RestaurantTests(StubFixture stub)
{
    private ApiClient Client()
    {
        var api = new ApiClient();
        api.Configure(stub.BaseUrl, null);
        return api;
    }

    /// <summary>A table of this test only, as the ERP creates them.</summary>
    private static async Task<string> NewTableAsync(ApiClient api, string name)
    {
        // The first 8 characters of a new GUID give each table a code of its own, so repeated runs
        // against the same server data do not clash.
        var table = await api.CreateRestaurantTableAsync(new() { Code = Guid.NewGuid().ToString("N")[..8], Name = name, Area = "Salon", Seats = 4 });
        return table.Id;
    }

    /// <summary>
    /// Opens a tab for two guests with one line at 10% VAT and returns only the tab's id.
    /// </summary>
    private static async Task<string> OpenTabAsync(ApiClient api, string tableId, string itemId, double quantity, double price)
    {
        var tab = await api.OpenRestaurantSessionAsync(new() { TableId = tableId, GuestCount = 2, Notes = "Test adisyonu" });
        await api.AddRestaurantSessionLineAsync(tab.Id, new() { ItemId = itemId, Quantity = quantity, UnitPrice = price, TaxRate = 10, Unit = "Adet" });
        return tab.Id;
    }

    /// <summary>
    /// Reads up to 500 balances and counts a variant with no balance row as 0 in stock.
    /// </summary>
    private static async Task<double> StockAsync(ApiClient api, string variantId) =>
        (await api.GetStockBalancesAsync(500)).FirstOrDefault(b => b.ItemVariant?.Id == variantId)?.Quantity ?? 0;

    [Fact]
    public async Task A_tab_is_filled_changed_sent_and_closed_into_a_sale_that_frees_its_table()
    {
        using var api = Client();
        var tableId = await NewTableAsync(api, "Teras 1");
        var tab = await api.OpenRestaurantSessionAsync(new() { TableId = tableId, GuestCount = 4, Notes = "Teras 1 adisyonu" });
        // Opening a tab links it to its table as the active session.
        Assert.Equal(tab.Id, (await api.GetRestaurantTablesAsync()).Single(t => t.Id == tableId).ActiveSession?.Id);
        // A table holds only one open tab, so a second open is refused with the table's name in
        // the message.
        var twice = await Assert.ThrowsAsync<ApiException>(() => api.OpenRestaurantSessionAsync(new() { TableId = tableId, GuestCount = 1 }));
        Assert.Equal("Teras 1 için açık adisyon zaten var.", twice.Message);

        tab = await api.AddRestaurantSessionLineAsync(tab.Id, new() { ItemId = "itm-lahmacun", Quantity = 2, UnitPrice = 90, TaxRate = 10, Unit = "Adet", Note = "acısız" });
        tab = await api.AddRestaurantSessionLineAsync(tab.Id, new() { ItemId = "itm-kola", Quantity = 1, UnitPrice = 30, TaxRate = 20, Unit = "Adet" });
        tab = await api.AddRestaurantSessionLineAsync(tab.Id, new() { ItemId = "itm-ekmek", Quantity = 1, UnitPrice = 15, TaxRate = 1, Unit = "Adet" });
        // 2 × 90 + 30 + 15 = 225.
        Assert.Equal(225, tab.GrandTotal);
        var (lahmacun, kola, ekmek) = (tab.Lines[0].Id, tab.Lines[1].Id, tab.Lines[2].Id);

        tab = await api.UpdateRestaurantSessionLineAsync(tab.Id, lahmacun, new() { Quantity = 3, Note = "acılı" });
        // Raising the quantity to 3 gives 3 × 90 = 270, and the note is replaced.
        Assert.Equal((3.0, "acılı", 270.0), (tab.Lines[0].Quantity, tab.Lines[0].Note, tab.Lines[0].LineTotal));
        // The minus button on a single portion sends 0: the line goes.
        tab = await api.UpdateRestaurantSessionLineAsync(tab.Id, kola, new() { Quantity = 0 });
        await api.DeleteRestaurantSessionLineAsync(tab.Id, ekmek);
        // Deleting a line that is already gone throws.
        await Assert.ThrowsAsync<ApiException>(() => api.DeleteRestaurantSessionLineAsync(tab.Id, ekmek));

        await api.UpdateRestaurantSessionStatusAsync(tab.Id, new() { Status = "SENT_TO_KITCHEN" });
        await api.UpdateRestaurantSessionStatusAsync(tab.Id, new() { Status = "READY" });
        // CLOSED is refused by the status endpoint; closing goes through
        // CloseRestaurantSessionAsync below.
        await Assert.ThrowsAsync<ApiException>(() => api.UpdateRestaurantSessionStatusAsync(tab.Id, new() { Status = "CLOSED" }));
        // A tab sent to the kitchen and made ready is still active.
        tab = (await api.GetRestaurantSessionsAsync("ACTIVE")).Single(s => s.Id == tab.Id);
        // Only the lahmacun line is left, and its kitchen status is still WAITING although the tab
        // is READY.
        Assert.Equal(("READY", 270.0, "WAITING"), (tab.Status, tab.GrandTotal, tab.Lines.Single().KitchenStatus));

        // Stock is read before closing so that the drop of 3 can be checked afterwards.
        var stockBefore = await StockAsync(api, "var-lahmacun");
        var sale = await api.CloseRestaurantSessionAsync(tab.Id, new() { PaymentMethod = "CARD", CashRegisterId = "kasa-1" });
        // The sale takes the tab's total and notes and is marked paid, with the single card
        // payment.
        Assert.Equal(("SALES", 270.0, "PAID", "Teras 1 adisyonu"), (sale.DocumentType, sale.GrandTotal, sale.PaymentStatus, sale.Notes));
        Assert.Equal("CARD", sale.Payments.Single().PaymentMethod);
        // The seed's cash register has no fiscal device: no receipt number.
        Assert.Null(sale.FiscalReceiptNo);
        Assert.Equal(3, (await api.GetDocumentAsync(sale.Id)).Lines.Single().Quantity);
        Assert.Equal(stockBefore - 3, await StockAsync(api, "var-lahmacun"));
        // Closing frees the table and removes the tab from the active list.
        Assert.Null((await api.GetRestaurantTablesAsync()).Single(t => t.Id == tableId).ActiveSession);
        Assert.DoesNotContain(await api.GetRestaurantSessionsAsync("ACTIVE"), s => s.Id == tab.Id);
    }

    [Fact]
    public async Task A_tab_moves_only_to_a_free_table_and_merges_into_another_tab()
    {
        using var api = Client();
        var (first, second, free) = (await NewTableAsync(api, "Bahçe 1"), await NewTableAsync(api, "Bahçe 2"), await NewTableAsync(api, "Bahçe 3"));
        var a = await OpenTabAsync(api, first, "itm-lahmacun", 1, 90);
        var b = await OpenTabAsync(api, second, "itm-kola", 2, 30);
        var empty = await api.OpenRestaurantSessionAsync(new() { TableId = free, GuestCount = 1 });
        // A tab with no lines cannot be closed.
        Assert.Equal("Boş adisyon kapatılamaz.",
            (await Assert.ThrowsAsync<ApiException>(() => api.CloseRestaurantSessionAsync(empty.Id, new() { PaymentMethod = "CASH" }))).Message);

        // Moving onto a table that already has a tab is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.MoveRestaurantSessionAsync(a, new() { TableId = second }));
        // Merging the empty tab into a frees the third table, so a can then move there.
        await api.MergeRestaurantSessionsAsync(empty.Id, new() { TargetSessionId = a });
        var moved = await api.MoveRestaurantSessionAsync(a, new() { TableId = free });
        Assert.Equal(free, moved.Table?.Id);
        var tables = await api.GetRestaurantTablesAsync();
        // The move frees a's old table.
        Assert.Null(tables.Single(t => t.Id == first).ActiveSession);
        Assert.Equal(a, tables.Single(t => t.Id == free).ActiveSession?.Id);

        // A tab cannot be merged into itself.
        await Assert.ThrowsAsync<ApiException>(() => api.MergeRestaurantSessionsAsync(b, new() { TargetSessionId = b }));
        var merged = await api.MergeRestaurantSessionsAsync(a, new() { TargetSessionId = b });
        // The lines add up to 90 + 2 × 30 = 150. For guests, a's 2 plus 1 from the empty tab is 3,
        // and b's 2 brings it to 5.
        Assert.Equal((2, 150.0, 5), (merged.Lines.Count, merged.GrandTotal, merged.GuestCount));
        var active = await api.GetRestaurantSessionsAsync("ACTIVE");
        // Tabs merged away leave the active list, and a's table is freed.
        Assert.DoesNotContain(active, s => s.Id == a || s.Id == empty.Id);
        tables = await api.GetRestaurantTablesAsync();
        Assert.Null(tables.Single(t => t.Id == free).ActiveSession);
        Assert.Equal(b, tables.Single(t => t.Id == second).ActiveSession?.Id);
    }

    [Fact]
    public async Task The_kitchen_queues_sent_lines_until_they_are_ready()
    {
        using var api = Client();
        var tableId = await NewTableAsync(api, "Mutfak testi");
        var tab = await OpenTabAsync(api, tableId, "itm-lahmacun", 2, 90);
        // A tab not yet sent puts nothing in the kitchen queue.
        Assert.DoesNotContain(await api.GetKitchenQueueAsync(), q => q.SessionId == tab);

        await api.UpdateRestaurantSessionStatusAsync(tab, new() { Status = "SENT_TO_KITCHEN" });
        // A line added after sending sits at index 1 and stays out of the queue for now.
        var lateLine = (await api.AddRestaurantSessionLineAsync(tab, new() { ItemId = "itm-kola", Quantity = 1, UnitPrice = 30, TaxRate = 20, Unit = "Adet" })).Lines[1].Id;
        // Only the lahmacun line is queued for this tab.
        var queued = Assert.Single(await api.GetKitchenQueueAsync(), q => q.SessionId == tab);
        Assert.Equal(("Mutfak testi", "Lahmacun", 2.0, "WAITING"), (queued.TableName, queued.ItemName, queued.Quantity, queued.Status));

        Assert.Equal("PREPARING", (await api.UpdateKitchenLineStatusAsync(queued.Id, new() { Status = "PREPARING" })).Status);
        // An unknown kitchen status is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.UpdateKitchenLineStatusAsync(queued.Id, new() { Status = "BURNT" }));
        await api.UpdateKitchenLineStatusAsync(queued.Id, new() { Status = "READY" });
        // A line marked READY leaves the queue.
        Assert.DoesNotContain(await api.GetKitchenQueueAsync(), q => q.SessionId == tab);

        // A line added after sending waits until the tab is sent again.
        await api.UpdateRestaurantSessionStatusAsync(tab, new() { Status = "SENT_TO_KITCHEN" });
        Assert.Equal(lateLine, Assert.Single(await api.GetKitchenQueueAsync(), q => q.SessionId == tab).Id);
    }

    [Fact]
    public async Task A_marketplace_order_is_taken_in_as_a_tab_or_a_sale_through_the_product_mappings()
    {
        using var api = Client();
        var trendyol = await api.CreateExternalPlatformAsync(new() { Name = "Trendyol Yemek", Type = "TRENDYOL_YEMEK", ApiKey = "k" });
        await api.SavePlatformMappingAsync(new() { PlatformId = trendyol.Id, ItemId = "itm-ekmek", ExternalItemId = "TY-LHM" });
        // A second item mapped to the same external code on one platform replaces the first, so
        // only lahmacun and kola are listed.
        await api.SavePlatformMappingAsync(new() { PlatformId = trendyol.Id, ItemId = "itm-lahmacun", ExternalItemId = "TY-LHM" });
        await api.SavePlatformMappingAsync(new() { PlatformId = trendyol.Id, ItemId = "itm-kola", ExternalItemId = "TY-KOLA" });
        Assert.Equal(["itm-lahmacun", "itm-kola"], (await api.GetPlatformMappingsAsync(trendyol.Id)).Select(m => m.ItemId));

        // The seeded order starts as FAILED with a total of 260.
        var order = (await api.GetRestaurantPlatformOrdersAsync()).Single(o => o.ExternalOrderId == "TY-10001");
        Assert.Equal(("TRENDYOL", "FAILED", 260.0), (order.Source, order.Status, order.GrandTotal));
        // A retry in SESSION mode turns the order into an active tab with no table.
        var done = await api.RetryRestaurantPlatformOrderAsync(order.Id, new() { Mode = "SESSION", CashRegisterId = "kasa-1" });
        Assert.Equal("PROCESSED", done.Status);
        var tab = (await api.GetRestaurantSessionsAsync("ACTIVE")).Single(s => s.Notes == "TRENDYOL siparişi TY-10001");
        Assert.Equal(("TRENDYOL", 260.0), (tab.Source, tab.GrandTotal));
        Assert.Null(tab.Table);
        // Prices come from the order rather than the items: 2 × 95 + 2 × 35 = 260.
        Assert.Equal([("itm-lahmacun", 2.0, 95.0), ("itm-kola", 2.0, 35.0)], tab.Lines.Select(l => (l.ItemId, l.Quantity, l.UnitPrice)));
        // A processed order cannot be retried again, and it no longer appears among the FAILED
        // orders.
        await Assert.ThrowsAsync<ApiException>(() => api.RetryRestaurantPlatformOrderAsync(order.Id, new() { Mode = "SALE" }));
        Assert.DoesNotContain(await api.GetRestaurantPlatformOrdersAsync("FAILED"), o => o.Id == order.Id);

        var yemeksepeti = await api.CreateExternalPlatformAsync(new() { Name = "Yemeksepeti", Type = "YEMEKSEPETI" });
        await api.SavePlatformMappingAsync(new() { PlatformId = yemeksepeti.Id, ItemId = "itm-lahmacun", ExternalItemId = "YS-778" });
        // On the second platform, po-2 retried in SALE mode becomes a completed sale paid in cash,
        // and the retry's message names the new document number.
        var sold = await api.RetryRestaurantPlatformOrderAsync("po-2", new() { Mode = "SALE", CashRegisterId = "kasa-1" });
        // The sale is found by its notes, which carry the platform type and the external order id.
        var sale = (await api.GetDocumentsAsync("SALES", 200)).Single(d => d.Notes == "YEMEKSEPETI siparişi YS-20001");
        Assert.Equal("Satış " + sale.DocumentNumber, sold.Message);
        Assert.Equal(("COMPLETED", 276.0, "CASH"), (sale.WorkflowStatus, sale.GrandTotal, sale.Payments.Single().PaymentMethod));
    }

    [Fact]
    public async Task An_order_with_an_unmapped_product_is_refused_until_it_is_mapped()
    {
        using var api = Client();
        var getir = await api.CreateExternalPlatformAsync(new() { Name = "GetirYemek", Type = "GETIRYEMEK" });
        await api.SavePlatformMappingAsync(new() { PlatformId = getir.Id, ItemId = "itm-lahmacun", ExternalItemId = "GY-501" });
        // A blank external code is refused.
        var blank = await Assert.ThrowsAsync<ApiException>(() => api.SavePlatformMappingAsync(new() { PlatformId = getir.Id, ItemId = "itm-kola", ExternalItemId = " " }));
        Assert.Equal("Platform ürün kodu gerekli.", blank.Message);

        // Retrying while one product is still unmapped fails, and the message names that item and
        // its external code.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.RetryRestaurantPlatformOrderAsync("po-3", new() { Mode = "DRAFT" }));
        Assert.StartsWith("Eşlenmemiş ürün: Kola (GY-502).", refused.Message);
        var order = (await api.GetRestaurantPlatformOrdersAsync()).Single(o => o.Id == "po-3");
        // The failure is stored on the order, as status FAILED with the same message.
        Assert.Equal(("FAILED", refused.Message), (order.Status, order.Message));

        // Once the missing mapping is saved, the same DRAFT retry creates a draft sales document
        // whose number appears in the message.
        await api.SavePlatformMappingAsync(new() { PlatformId = getir.Id, ItemId = "itm-kola", ExternalItemId = "GY-502" });
        var draft = await api.RetryRestaurantPlatformOrderAsync("po-3", new() { Mode = "DRAFT" });
        var doc = (await api.GetDocumentsAsync("SALES", 200)).Single(d => d.Notes == "GETIRYEMEK siparişi GY-30001");
        Assert.Equal(("PROCESSED", "Taslak " + doc.DocumentNumber, "DRAFT"), (draft.Status, draft.Message, doc.WorkflowStatus));
    }
}
