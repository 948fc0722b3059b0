/*
 * Drives the back-office pages through a plain ApiClient against the shared fixture's API server.
 * It covers party create, search, update and delete, an Excel round trip through
 * ImportExportService, the list view models, and the day-end report with party movements. Party
 * titles carry a random six-character suffix, and searching by that suffix isolates each test's
 * rows from those already on the server. The day-end test reads the report before and after
 * posting, so only the differences made by its own two sales are checked.
 */
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;
using BridaVex.Shared.Helpers;
using ClosedXML.Excel;

namespace BridaVex.Tests;

[Collection("stub")]
public sealed class PosPagesTests(StubFixture stub)
{
    private ApiClient Api()
    {
        var api = new ApiClient();
        api.Configure(stub.BaseUrl, null);
        return api;
    }

    [Fact]
    public async Task Party_is_created_searched_updated_and_deleted()
    {
        using var api = Api();
        var created = await api.CreatePartyAsync(new PartyDto { Title = "Deniz Gıda " + Guid.NewGuid().ToString("N")[..6], TaxNumber = "1111111111" });
        // The server assigns a code when none is given.
        Assert.False(string.IsNullOrEmpty(created.Code));

        // Title[^6..] is the random suffix, so exactly one party matches.
        var found = Assert.Single(await api.GetPartiesAsync(created.Title[^6..]));
        Assert.Equal(created.Id, found.Id);
        // A second party with the same code is refused, and the message names the code.
        var duplicate = await Assert.ThrowsAsync<ApiException>(() => api.CreatePartyAsync(new PartyDto { Code = created.Code, Title = "Başka" }));
        Assert.Contains(created.Code, duplicate.Message);

        found.Title += " Ltd.";
        await api.UpdatePartyAsync(found.Id, found);
        Assert.EndsWith(" Ltd.", Assert.Single(await api.GetPartiesAsync(created.Title[^6..])).Title);

        await api.DeletePartyAsync(found.Id);
        Assert.Empty(await api.GetPartiesAsync(created.Title[^6..]));
        // Deleting an already deleted party is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.DeletePartyAsync(found.Id));
    }

    [Fact]
    public async Task Excel_export_then_import_updates_matches_creates_new_rows_and_skips_blank_titles()
    {
        using var api = Api();
        await api.CreatePartyAsync(new PartyDto { Title = "Excel Market", Phone = "02120000000" });
        var service = new ImportExportService(api);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        await service.ExportPartiesToFileAsync(path);
        var exported = (await api.GetPartiesAsync("")).Count;

        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet(1);
            var last = sheet.LastRowUsed()!.RowNumber();
            // The export writes one header row plus one row per party.
            Assert.Equal(exported + 1, last);
            // Column 1 holds the code and column 2 the title.
            sheet.Cell(last + 1, 1).Value = "YENI-" + Guid.NewGuid().ToString("N")[..6];
            sheet.Cell(last + 1, 2).Value = "Yeni Bayi";
            // This row has a code but no title, so the import should skip it.
            sheet.Cell(last + 2, 1).Value = "BOS";
            book.Save();
        }

        // Every exported row counts as updated, the row with the new code is created, and the
        // blank-title row is skipped.
        var result = await service.ImportPartiesFromFileAsync(path);
        Assert.Equal(1, result.Imported);
        Assert.Equal(exported, result.Updated);
        Assert.Equal(1, result.Skipped);
        Assert.Contains("1 satır atlandı", result.Message);
        // Only the one new row adds a party.
        Assert.Equal(exported + 1, (await api.GetPartiesAsync("")).Count);
    }

    [Fact]
    public async Task Product_cash_register_and_fiscal_device_lists_load_from_the_api()
    {
        using var api = Api();
        // The Search text is applied on load; one cola item with two variants matches.
        var products = new ProductsViewModel(api) { Search = "kola" };
        await products.LoadAsync();
        var cola = Assert.Single(products.Items);
        Assert.Equal(2, cola.Variants.Count);

        var registers = new CashRegistersViewModel(api);
        await registers.LoadAsync();
        Assert.Contains(registers.Items, r => r.Name == "Kasa 1");

        var devices = new FiscalDevicesViewModel(api);
        await devices.LoadAsync();
        // Status reports the number of fiscal devices loaded.
        Assert.Equal("1 mali cihaz", devices.Status);
    }

    [Fact]
    public async Task Day_end_figures_and_party_movements_follow_the_sales_posted()
    {
        using var api = Api();
        var day = DateTime.Today;
        // The range runs from midnight to one second before the next midnight.
        var before = await api.GetPosReportRangeAsync(day, day.AddDays(1).AddSeconds(-1));
        var party = await api.CreatePartyAsync(new PartyDto { Title = "Gün Sonu Müşterisi" });

        // Cash 30 on the 15 left after the card: 15 is change, so the drawer keeps 15.
        await PosSaleTests.PostKolaSale(api, 2,
            [new() { PaymentMethod = "CASH", Amount = 30 }, new() { PaymentMethod = "CARD", Amount = 40 }], discount: 5, partyId: party.Id);
        // Returning one cola refunds 30 in cash, so the sales total moves by 55 − 30 = 25 and cash
        // by 15 − 30 = −15.
        await PosSaleTests.PostKolaSale(api, 1, [new() { PaymentMethod = "CASH", Amount = 30 }], isReturn: true, partyId: party.Id);

        var after = await api.GetPosReportRangeAsync(day, day.AddDays(1).AddSeconds(-1));
        // The return is counted as a sale document as well.
        Assert.Equal(before.SalesCount + 2, after.SalesCount);
        Assert.Equal(before.SalesTotal + 25, after.SalesTotal, 2);
        Assert.Equal(before.CashTotal - 15, after.CashTotal, 2);
        Assert.Equal(before.CardTotal + 40, after.CardTotal, 2);
        // Kola costs 18 and sells for 25 net (30 with 20% VAT): one net unit sold gives 7, less the discount of 5.
        Assert.Equal(before.Profit + 2, after.Profit, 2);

        var rows = (await api.GetPartyMovementsAsync()).Where(m => m.PartyTitle == party.Title).ToList();
        Assert.Equal(5, rows.Count);
        // Sale 55 and the refund paid out 30 are debits; the payments 15 + 40 and the return 30 are credits.
        Assert.Equal(85, rows.Sum(r => r.Debit));
        Assert.Equal(85, rows.Sum(r => r.Credit));
        // Debits and credits cancel, and the first row returned shows a zero balance.
        Assert.Equal(0, rows[0].Balance);
    }
}
