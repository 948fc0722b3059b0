/*
 * Exercises the sale screen's view model and the sale arithmetic against the stub server that
 * StubFixture shares across the collection. The static helpers build a configured ApiClient, a
 * stored kola sale, a kola cart line and a PosViewModel. They are internal, so other test classes
 * in the assembly can call them. Tests drive the view model through its commands and properties
 * and check the resulting cart, totals, payments and status text. The private submit step is
 * reached by reflection.
 */
using System.Reflection;
using BridaVex.Licensing.Services;
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Tests;

/// <summary>
/// Joins the "stub" collection, so one fixture server serves every class in it and data written by
/// one test stays visible to the others.
/// </summary>
[Collection("stub")]
public sealed class PosSaleTests(StubFixture stub)
{
    private ApiClient Api() => ApiAt(stub.BaseUrl);

    /// <summary>
    /// Each call returns a new client, which the tests dispose with using.
    /// </summary>
    internal static ApiClient ApiAt(string baseUrl)
    {
        var api = new ApiClient();
        api.Configure(baseUrl, null);
        return api;
    }

    /// <summary>Stores a plain sale of Kola 330 ml, as set-up for the tests that read sales back.</summary>
    internal static Task<CreateSaleResponse> PostKolaSale(ApiClient api, double qty, List<PaymentLine> payments,
        bool isReturn = false, double discount = 0, string? partyId = null, double lineDiscount = 0) =>
        api.PostAsync<CreateSaleResponse>("/api/v1/sales", new SaleCreateRequest
        {
            CashRegisterId = "kasa-1", PartyId = partyId, IsReturn = isReturn, Discount = discount, Payments = payments,
            Lines = [new() { ItemId = "itm-kola", ItemVariantId = "var-kola-330", Unit = "Adet", UnitPrice = 30, Quantity = qty,
                TaxRate = 20, PriceIncludesVat = true, DiscountPercent = lineDiscount }]
        });

    /// <summary>
    /// Matches the seeded kola variant at 30 per unit and 20% VAT included in the price, so a
    /// quantity of 3 comes to 90 before discounts.
    /// </summary>
    internal static CartLine Kola330(double qty) => new()
    {
        ItemId = "itm-kola", ItemVariantId = "var-kola-330", Name = "Kola 330 ml", Unit = "Adet", UnitCode = "ADET",
        UnitPrice = 30, TaxRate = 20, PriceIncludesVat = true, Quantity = qty
    };

    /// <summary>
    /// The licence service gets its own new LicenseApiClient rather than the passed api, and the
    /// last argument is an empty callback.
    /// </summary>
    internal static PosViewModel SaleScreen(ApiClient api) => new(api, new LicenseStateService(new LicenseApiClient()), () => { });

    [Fact]
    public async Task Full_cash_payment_passes_the_paid_check_on_to_the_licence_check()
    {
        using var api = Api();
        var vm = SaleScreen(api);
        // An empty query with a limit of 50 returns the seeded catalogue, from which the kola item
        // is picked by id.
        var kola = (await api.SearchItemsAsync("", 50)).Single(i => i.Id == "itm-kola");
        vm.AddSearchResultCommand.Execute(new ProductSearchRow(kola, kola.Variants[0]));

        // "Nakit" (CheckoutFullAsync) hands one full payment to SubmitSaleAsync with no splits; its own body
        // also holds the prompt for clearing splits (MessageBox), which does not load here. Below WPF the
        // submit then runs until it sets Busy, whose setter needs WPF, just before the licence check.
        var submit = typeof(PosViewModel).GetMethod("SubmitSaleAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Reaching the WPF-dependent Busy setter means the paid-amount check let the sale through,
        // so the expected FileNotFoundException marks success here.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            (Task)submit.Invoke(vm, [new List<PaymentLine> { new() { PaymentMethod = "CASH", Amount = vm.CartTotal } }, false])!);
        // Had the paid check failed, Status would carry its shortfall message.
        Assert.DoesNotContain("Eksik ödeme", vm.Status);
    }

    [Fact]
    public async Task Barcode_lookup_finds_the_variant_and_reports_an_unknown_code()
    {
        using var api = Api();
        // This barcode resolves to the 1 L variant, and PriceOf gives that variant's price as 55.
        var hit = await api.LookupItemByBarcodeAsync("8690000000048");
        Assert.True(hit.Found);
        Assert.Equal("var-kola-1l", hit.ItemVariantId);
        Assert.Equal(55, PosSaleMath.PriceOf(hit.Item!, hit.Item!.Variants.Single(v => v.Id == hit.ItemVariantId)));

        // An unmatched code comes back with Found false and no item, rather than as an exception.
        var miss = await api.LookupItemByBarcodeAsync("0000000000000");
        Assert.False(miss.Found);
        Assert.Null(miss.Item);
    }

    [Fact]
    public void Line_and_cart_totals_follow_discounts_and_the_vat_mode()
    {
        var line = Kola330(3);
        line.DiscountPercent = 10;
        // 3 × 30 = 90, less the 10% line discount, gives 81.
        Assert.Equal(81, line.LineTotal);
        var net = new CartLine { UnitPrice = 100, Quantity = 1, TaxRate = 20, PriceIncludesVat = false };
        // The net line gets its 20% VAT added, so 100 becomes 120, and 81 + 120 = 201.
        Assert.Equal(201, PosSaleMath.Subtotal([line, net]));
        // A single net-priced line is enough for the cart to count as not VAT-inclusive.
        Assert.False(PosSaleMath.LinePricesIncludeVat([line, net]));
        // Worked case: the 500 discount exceeds the 81 total, so 81 − 500 would be −419, and Total
        // returns 0 instead.
        Assert.Equal(0, PosSaleMath.Total([line], 500)); // a discount above the total gives zero, not a refund

        var item = new ItemDto { DisplayPrice = 9 };
        // A zero SalePrice falls back to the variant's ListPrice of 7, and with no variant the
        // item's DisplayPrice of 9 is used.
        Assert.Equal(7, PosSaleMath.PriceOf(item, new ItemVariantDto { SalePrice = 0, ListPrice = 7 }));
        Assert.Equal(9, PosSaleMath.PriceOf(item, null));
    }

    [Fact]
    public async Task Sale_screen_adds_items_waits_for_the_weight_and_splits_payments()
    {
        using var api = Api();
        var vm = SaleScreen(api);
        var items = await api.SearchItemsAsync("", 50);
        var kola = items.Single(i => i.Id == "itm-kola");
        var peynir = items.Single(i => i.Id == "itm-peynir");

        vm.AddSearchResultCommand.Execute(new ProductSearchRow(kola, kola.Variants[0]));
        // Adding the same variant again raises the existing line's quantity instead of adding a
        // second line.
        vm.AddSearchResultCommand.Execute(new ProductSearchRow(kola, kola.Variants[0]));
        Assert.Equal(2, vm.Cart.Single().Quantity);

        // The cheese is held as pending until a weight is confirmed, so the cart still has one
        // line.
        vm.AddSearchResultCommand.Execute(new ProductSearchRow(peynir, null));
        Assert.True(vm.HasPendingWeighted);
        Assert.Single(vm.Cart);
        // The weight is typed with a comma as the decimal separator and is read as 0.5.
        vm.WeightInput = "0,5";
        vm.ConfirmWeightedCommand.Execute(null);
        Assert.False(vm.HasPendingWeighted);
        Assert.Equal(("KG", 0.5), (vm.Cart[1].UnitCode, vm.Cart[1].Quantity));
        // 60 for two kola plus 160 for half a kilo of cheese gives 220, which puts the cheese at
        // 320 per kg.
        Assert.Equal(220, vm.CartTotal);

        vm.SelectedCartLine = vm.Cart[1];
        vm.ChangeQuantityCommand.Execute("-");
        Assert.Single(vm.Cart); // -1 on 0.5 kg removes the weighed line
        vm.SelectedCartLine = vm.Cart[0];
        vm.ChangeQuantityCommand.Execute("+");
        // The kola line is now 3 units, so 3 × 30 = 90.
        Assert.Equal(90, vm.CartTotal);

        vm.SelectedPayMethod = vm.PayMethods.Single(m => m.Code == "CASH");
        vm.PaymentAmount = "50";
        vm.AddPartialPaymentCommand.Execute(null);
        vm.SelectedPayMethod = vm.PayMethods.Single(m => m.Code == "CARD");
        vm.PaymentAmount = "";
        vm.AddPartialPaymentCommand.Execute(null); // empty: the rest
        // 50 in cash plus the remaining 40 on card leaves nothing due.
        Assert.Equal((90, 50, 40, 0), (vm.PaidTotal, vm.CashPaid, vm.CardPaid, vm.Remaining));
        Assert.Equal("Ödeme tamam — Tamamla ile bitirin", vm.Status);
    }

    [Fact]
    public void Escape_steps_back_one_layer_at_a_time()
    {
        using var api = Api();
        var vm = SaleScreen(api);
        var focused = 0;
        vm.FocusBarcodeRequested += () => focused++;
        vm.PaymentPanelVisible = true;
        vm.SearchQuery = "kola";
        vm.IsReturnMode = true;

        // The first Escape closes only the payment panel and leaves the query and return mode as
        // they were.
        vm.EscapeCommand.Execute(null);
        Assert.Equal((false, "kola", true), (vm.PaymentPanelVisible, vm.SearchQuery, vm.IsReturnMode));
        // The second Escape clears the search text.
        vm.EscapeCommand.Execute(null);
        Assert.Equal(("", true), (vm.SearchQuery, vm.IsReturnMode));
        // The third Escape leaves return mode, still without asking for focus.
        vm.EscapeCommand.Execute(null);
        Assert.False(vm.IsReturnMode);
        Assert.Equal(0, focused);
        // With nothing left to close, Escape raises FocusBarcodeRequested once.
        vm.EscapeCommand.Execute(null);
        Assert.Equal(1, focused);
    }
}
