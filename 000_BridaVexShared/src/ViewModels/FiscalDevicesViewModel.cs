using System.Collections.ObjectModel;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>The fiscal cash registers (ÖKC) known to the API, read-only.</summary>
public sealed class FiscalDevicesViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private string _status = "";

    public FiscalDevicesViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
    }

    public ObservableCollection<FiscalDeviceDto> Devices { get; } = new();
    public ICommand RefreshCommand { get; }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    public async Task LoadAsync()
    {
        Status = "Yükleniyor…";
        try
        {
            var devices = await _api.GetFiscalDevicesAsync();
            Devices.Clear();
            foreach (var d in devices)
                Devices.Add(d);
            Status = devices.Count == 0 ? "Tanımlı mali cihaz yok" : $"{devices.Count} mali cihaz";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}
