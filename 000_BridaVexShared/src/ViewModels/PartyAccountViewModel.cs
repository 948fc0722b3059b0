using System.Collections.ObjectModel;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>Account movements of every party (documents and the payments on them), newest first.</summary>
public sealed class PartyAccountViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private string _status = "";

    public PartyAccountViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
    }

    public ObservableCollection<PartyMovementDto> Movements { get; } = new();
    public ICommand RefreshCommand { get; }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    public async Task LoadAsync()
    {
        Status = "Hareketler yükleniyor…";
        try
        {
            var rows = await _api.GetPartyMovementsAsync();
            Movements.Clear();
            foreach (var row in rows)
                Movements.Add(row);
            Status = $"{rows.Count} hareket · borç {rows.Sum(r => r.Debit):N2} · alacak {rows.Sum(r => r.Credit):N2}";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}
