using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>Read-only product list (POS "Ürün yönetimi", ERP "products"), searched on the server.</summary>
public sealed class ProductsViewModel(ApiClient api) : ApiListViewModel<ItemDto>(api)
{
    private string _search = "";

    public string Search { get => _search; set => SetField(ref _search, value); }

    protected override Task<List<ItemDto>> FetchAsync() => Api.SearchItemsAsync(Search.Trim(), 500);

    protected override string Describe(List<ItemDto> rows) => $"{rows.Count} ürün";
}

/// <summary>Read-only list of the cash registers (POS "Kasalar", ERP "cash-registers").</summary>
public sealed class CashRegistersViewModel(ApiClient api) : ApiListViewModel<CashRegisterDto>(api)
{
    protected override Task<List<CashRegisterDto>> FetchAsync() => Api.GetCashRegistersAsync(active: false);

    protected override string Describe(List<CashRegisterDto> rows) => $"{rows.Count} kasa";
}

/// <summary>The fiscal cash registers (ÖKC) known to the API, read-only.</summary>
public sealed class FiscalDevicesViewModel(ApiClient api) : ApiListViewModel<FiscalDeviceDto>(api)
{
    protected override Task<List<FiscalDeviceDto>> FetchAsync() => Api.GetFiscalDevicesAsync();

    protected override string Describe(List<FiscalDeviceDto> rows) =>
        rows.Count == 0 ? "Tanımlı mali cihaz yok" : $"{rows.Count} mali cihaz";
}

/// <summary>Account movements of every party (documents and the payments on them), newest first.</summary>
public sealed class PartyAccountViewModel(ApiClient api) : ApiListViewModel<PartyMovementDto>(api)
{
    protected override Task<List<PartyMovementDto>> FetchAsync() => Api.GetPartyMovementsAsync();

    protected override string Describe(List<PartyMovementDto> rows) =>
        $"{rows.Count} hareket · borç {rows.Sum(r => r.Debit):N2} · alacak {rows.Sum(r => r.Credit):N2}";
}
