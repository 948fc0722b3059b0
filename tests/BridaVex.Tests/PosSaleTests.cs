using BridaVex.Licensing.Services;
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Tests;

[Collection("stub")]
public sealed class PosSaleTests(StubFixture stub)
{
    private ApiClient Api() => ApiAt(stub.BaseUrl);

    internal static ApiClient ApiAt(string baseUrl)
    {
        var api = new ApiClient();
        api.Configure(baseUrl, null);
        return api;
    }

    private static async Task<double> StockOf(ApiClient api, string variantId) =>
        (await api.GetStockBalancesAsync(500)).Single(b => b.ItemVariant?.Id == variantId).Quantity;

    /// <summary>The request SubmitSaleAsync posts for these lines and payments.</summary>
    internal static SaleCreateRequest SaleRequestFor(List<CartLine> cart, List<PaymentLine> payments, bool isReturn = false,
        bool onAccount = false, double discount = 0, string? partyId = null)
    {
        var stamp = PosTrace.Stamp();
        return new SaleCreateRequest
        {
            CashRegisterId = "kasa-1",
            PartyId = partyId,
            Identifier = $"POS-{stamp}",
            ExternalRef = $"POS-{stamp}",
            PosTrace = stamp,
            IsReturn = isReturn,
            LinePricesIncludeVat = PosSaleMath.LinePricesIncludeVat(cart),
            OpenAccountDocument = onAccount,
            CashAmount = payments.Where(p => p.PaymentMethod == "CASH").Sum(p => p.Amount),
            CardAmount = payments.Where(p => p.PaymentMethod == "CARD").Sum(p => p.Amount),
            Payments = payments,
            Discount = discount,
            Lines = cart.Select(l => new SaleLineDto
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
    }

    internal static CartLine Kola330(double qty) => new()
    {
        ItemId = "itm-kola", ItemVariantId = "var-kola-330", Name = "Kola 330 ml", Unit = "Adet", UnitCode = "ADET",
        UnitPrice = 30, TaxRate = 20, PriceIncludesVat = true, Quantity = qty
    };

    internal static PosViewModel SaleScreen(ApiClient api) => new(api, new LicenseStateService(new LicenseApiClient()), () => { });

    [Fact]
    public async Task Licence_check_refuses_the_sale_with_the_server_message()
    {
        using var api = Api();
        var answer = await api.GetAsync<HasLicenseResponse>("/api/v1/licensing/has-license");
        Assert.False(answer.HasLicense);
        Assert.Equal("Bu makinede geçerli bir lisans yok.", answer.Message);
    }

    [Fact]
    public async Task Sale_request_behind_the_licence_check_is_stored_with_totals_payments_and_stock()
    {
        using var api = Api();
        var before = await StockOf(api, "var-kola-330");
        var cart = new List<CartLine>
        {
            Kola330(2),
            new() { ItemId = "itm-sut", ItemVariantId = "var-sut", Name = "Süt 1 L", Unit = "Adet", UnitCode = "ADET", UnitPrice = 42.5,
                TaxRate = 1, PriceIncludesVat = true, Quantity = 1, DiscountPercent = 10 }
        };
        var total = PosSaleMath.Total(cart, 5);
        Assert.Equal(93.25, total);

        // Short by more than rounding: the server refuses, and the POS shows it as a remaining amount.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.PostAsync<CreateSaleResponse>("/api/v1/sales",
            SaleRequestFor(cart, [new() { PaymentMethod = "CASH", Amount = 50 }], discount: 5)));
        Assert.Contains("ödeme", ex.Message, StringComparison.OrdinalIgnoreCase);

        var payments = new List<PaymentLine> { new() { PaymentMethod = "CASH", Amount = 50 }, new() { PaymentMethod = "yemek-karti", Amount = 43.25 } };
        var res = await api.PostAsync<CreateSaleResponse>("/api/v1/sales", SaleRequestFor(cart, payments, discount: 5));
        Assert.StartsWith("SAT-", res.ReceiptNo);
        Assert.Equal(total, res.TotalAmount);
        Assert.NotEqual("PENDING", res.FiscalStatus); // the seed's register has no device: no fiscal wait

        var doc = await api.GetDocumentAsync(res.DocumentId);
        Assert.Equal("PAID", doc.PaymentStatus);
        Assert.Equal(["CASH", "yemek-karti"], doc.Payments.Select(p => p.PaymentMethod));
        Assert.Equal(cart.Sum(l => l.LineTotal), doc.Lines.Sum(l => l.LineTotal));
        Assert.Equal(before - 2, await StockOf(api, "var-kola-330"));

        var onAccount = await Assert.ThrowsAsync<ApiException>(() => api.PostAsync<CreateSaleResponse>("/api/v1/sales",
            SaleRequestFor(cart, [], onAccount: true)));
        Assert.Equal("Açık hesap satışı için cari seçin.", onAccount.Message);
    }

    [Fact]
    public async Task Barcode_lookup_finds_the_variant_and_reports_an_unknown_code()
    {
        using var api = Api();
        var hit = await api.LookupItemByBarcodeAsync("8690000000048");
        Assert.True(hit.Found);
        Assert.Equal("var-kola-1l", hit.ItemVariantId);
        Assert.Equal(55, PosSaleMath.PriceOf(hit.Item!, hit.Item!.Variants.Single(v => v.Id == hit.ItemVariantId)));

        var miss = await api.LookupItemByBarcodeAsync("0000000000000");
        Assert.False(miss.Found);
        Assert.Null(miss.Item);
    }

    [Fact]
    public void Line_and_cart_totals_follow_discounts_and_the_vat_mode()
    {
        var line = Kola330(3);
        line.DiscountPercent = 10;
        Assert.Equal(81, line.LineTotal);
        var net = new CartLine { UnitPrice = 100, Quantity = 1, TaxRate = 20, PriceIncludesVat = false };
        Assert.Equal(201, PosSaleMath.Subtotal([line, net]));
        Assert.False(PosSaleMath.LinePricesIncludeVat([line, net]));
        Assert.Equal(0, PosSaleMath.Total([line], 500)); // a discount above the total gives zero, not a refund

        var item = new ItemDto { DisplayPrice = 9 };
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
        vm.AddSearchResultCommand.Execute(new ProductSearchRow(kola, kola.Variants[0]));
        Assert.Equal(2, vm.Cart.Single().Quantity);

        vm.AddSearchResultCommand.Execute(new ProductSearchRow(peynir, null));
        Assert.True(vm.HasPendingWeighted);
        Assert.Single(vm.Cart);
        vm.WeightInput = "0,5";
        vm.ConfirmWeightedCommand.Execute(null);
        Assert.False(vm.HasPendingWeighted);
        Assert.Equal(("KG", 0.5), (vm.Cart[1].UnitCode, vm.Cart[1].Quantity));
        Assert.Equal(220, vm.CartTotal);

        vm.SelectedCartLine = vm.Cart[1];
        vm.ChangeQuantityCommand.Execute("-");
        Assert.Single(vm.Cart); // -1 on 0.5 kg removes the weighed line
        vm.SelectedCartLine = vm.Cart[0];
        vm.ChangeQuantityCommand.Execute("+");
        Assert.Equal(90, vm.CartTotal);

        vm.SelectedPayMethod = vm.PayMethods.Single(m => m.Code == "CASH");
        vm.PaymentAmount = "50";
        vm.AddPartialPaymentCommand.Execute(null);
        vm.SelectedPayMethod = vm.PayMethods.Single(m => m.Code == "CARD");
        vm.PaymentAmount = "";
        vm.AddPartialPaymentCommand.Execute(null); // empty: the rest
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

        vm.EscapeCommand.Execute(null);
        Assert.Equal((false, "kola", true), (vm.PaymentPanelVisible, vm.SearchQuery, vm.IsReturnMode));
        vm.EscapeCommand.Execute(null);
        Assert.Equal(("", true), (vm.SearchQuery, vm.IsReturnMode));
        vm.EscapeCommand.Execute(null);
        Assert.False(vm.IsReturnMode);
        Assert.Equal(0, focused);
        vm.EscapeCommand.Execute(null);
        Assert.Equal(1, focused);
    }
}
