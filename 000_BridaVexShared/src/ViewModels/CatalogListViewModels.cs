using System.Collections.ObjectModel;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>Read-only product list (POS "Ürün yönetimi", ERP "products"), searched on the server.</summary>
public sealed class ProductsViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private string _search = "";
    private string _status = "";

    public ProductsViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
    }

    public ObservableCollection<ItemDto> Items { get; } = new();
    public ICommand RefreshCommand { get; }
    public string Search { get => _search; set => SetField(ref _search, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    public async Task LoadAsync()
    {
        try
        {
            var items = await _api.SearchItemsAsync(Search.Trim(), 500);
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            Status = $"{items.Count} ürün";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}

/// <summary>Read-only list of the cash registers (POS "Kasalar", ERP "cash-registers").</summary>
public sealed class CashRegistersViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private string _status = "";

    public CashRegistersViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
    }

    public ObservableCollection<CashRegisterDto> Items { get; } = new();
    public ICommand RefreshCommand { get; }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    public async Task LoadAsync()
    {
        try
        {
            var registers = await _api.GetCashRegistersAsync(active: false);
            Items.Clear();
            foreach (var register in registers)
                Items.Add(register);
            Status = $"{registers.Count} kasa";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}
