/*
 * Serves as the base for list pages: a subclass supplies FetchAsync and Describe. LoadAsync, also
 * run by RefreshCommand, swaps the fetched rows into Items and shows the summary in Status.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>A read-only list page filled by one API call.</summary>
public abstract class ApiListViewModel<T> : ViewModelBase
{
    private string _status = "";

    protected ApiListViewModel(ApiClient api)
    {
        Api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
    }

    protected ApiClient Api { get; }
    public ObservableCollection<T> Items { get; } = new();
    public ICommand RefreshCommand { get; }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    protected abstract Task<List<T>> FetchAsync();

    protected abstract string Describe(List<T> rows);

    public async Task LoadAsync()
    {
        Status = "Yükleniyor…";
        try
        {
            var rows = await FetchAsync();
            // Items are cleared only after the fetch succeeds, so a failure keeps the old rows and
            // puts the error text in Status.
            Items.Clear();
            foreach (var row in rows)
                Items.Add(row);
            Status = Describe(rows);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}
