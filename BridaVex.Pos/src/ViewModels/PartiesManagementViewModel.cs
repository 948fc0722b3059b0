/*
 * Backs the party list screen: it loads parties from ApiClient filtered by the search text, and it
 * opens an editor, deletes, or runs Excel import, export and template download, reloading the list
 * after changes. The Busy flag gates the CanExecute of every data command, and each change of it
 * asks WPF to re-query them. Search edits are debounced, and each load carries a version number so
 * only the latest response fills Items. The movements tab hands off to PartyAccountViewModel,
 * which reloads on each switch to that tab.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed class PartiesManagementViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly ImportExportService _importExport;
    private PartyDto? _selectedParty;
    private bool _busy;
    /// <summary>
    /// Holds the pending debounce wait so the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private string _search = "";
    private string _status = "";
    private bool _isListTab = true;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose number is no longer the latest
    /// drops its result.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<PartyDto> Items { get; } = new();

    public PartiesManagementViewModel(ApiClient api)
    {
        _api = api;
        _importExport = new ImportExportService(api);
        AccountVm = new PartyAccountViewModel(api);
        // These predicates read Busy and are re-evaluated when the Busy setter calls
        // InvalidateRequerySuggested.
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        NewCommand = new RelayCommand(async () => await OpenEditorAsync(null), () => !Busy);
        EditCommand = new RelayCommand(async () => await OpenEditorAsync(SelectedParty), () => !Busy && SelectedParty != null);
        DeleteCommand = new RelayCommand(async () => await DeleteAsync(), () => !Busy && SelectedParty != null);
        ImportExcelCommand = new RelayCommand(async () => await ImportExcelAsync(), () => !Busy);
        ExportExcelCommand = new RelayCommand(async () => await ExportExcelAsync(), () => !Busy);
        DownloadTemplateCommand = new RelayCommand(async () => await DownloadTemplateAsync(), () => !Busy);
        ShowListTabCommand = new RelayCommand(() => IsListTab = true);
        ShowMovementsTabCommand = new RelayCommand(() =>
        {
            IsListTab = false;
            // Not awaited, so the tab switches at once while account data loads in the background.
            _ = AccountVm.LoadAsync();
        });
    }

    public PartyAccountViewModel AccountVm { get; }

    /// <summary>Açık sayfa üzerinden cari aç/düzenle. True dönerse liste yenilenir.</summary>
    public Func<PartyDto?, Task<bool>>? OpenPageAsync { get; set; }

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ImportExcelCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand DownloadTemplateCommand { get; }
    public ICommand ShowListTabCommand { get; }
    public ICommand ShowMovementsTabCommand { get; }

    public bool IsListTab
    {
        get => _isListTab;
        set => SetField(ref _isListTab, value);
    }

    public string Search
    {
        get => _search;
        set
        {
            // Only a real change starts a debounced reload; assigning the same text does nothing.
            if (!SetField(ref _search, value)) return;
            _ = DebouncedLoadAsync();
        }
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public PartyDto? SelectedParty
    {
        get => _selectedParty;
        set => SetField(ref _selectedParty, value);
    }

    /// <summary>
    /// Returning to a filled screen keeps the current list; an empty result makes the next call
    /// load again.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (Items.Count == 0)
            await LoadAsync();
    }

    /// <summary>
    /// Each call cancels the previous wait and starts its own 220 ms delay. Example: keystrokes at
    /// 0 ms and 100 ms cancel the first delay, so one load runs at about 320 ms with the final
    /// text. Cancellation stops only the delay; a load already running is left to the version check
    /// in LoadAsync.
    /// </summary>
    private async Task DebouncedLoadAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(220, cts.Token);
            await LoadAsync();
        }
        catch (TaskCanceledException)
        {
        }
    }

    private async Task LoadAsync()
    {
        // Only the newest load fills the list and clears Busy, so a slower answer for older search
        // text cannot replace it.
        var version = ++_loadVersion;
        Busy = true;
        try
        {
            var data = await _api.GetPartiesAsync(Search);
            // Example: load 1 starts, a new search starts load 2, then the answer for load 1
            // arrives; 1 differs from 2, so it is dropped and Busy stays set until load 2 ends.
            if (version != _loadVersion)
                return;
            Items.Clear();
            foreach (var item in data)
                Items.Add(item);
            Status = $"{Items.Count} cari";
        }
        catch (Exception ex)
        {
            if (version == _loadVersion)
                Status = ex.Message;
        }
        finally
        {
            if (version == _loadVersion)
                Busy = false;
        }
    }

    private async Task OpenEditorAsync(PartyDto? party)
    {
        bool ok;
        // A page supplied by the host comes first, and the modal editor dialog is the fallback; a
        // null party means a new record.
        if (OpenPageAsync != null)
            ok = await OpenPageAsync(party);
        else
            ok = await EditorDialogService.ShowPartyEditorAsync(_api, party);

        if (ok)
        {
            await LoadAsync();
            // Set after the reload so it replaces the count text that LoadAsync wrote.
            Status = party == null ? "Cari eklendi" : "Cari güncellendi";
        }
    }

    private async Task DeleteAsync()
    {
        if (SelectedParty == null) return;
        if (MessageBox.Show(
                $"{SelectedParty.Title} silinsin mi?",
                "Cari sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        Busy = true;
        try
        {
            // A failed delete skips the reload and shows the error instead; on success the status
            // below replaces the count text from the reload.
            await _api.DeletePartyAsync(SelectedParty.Id);
            await LoadAsync();
            Status = "Cari silindi";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task ImportExcelAsync()
    {
        Busy = true;
        try
        {
            // A null result skips the report and the reload. With no message, 3 imported and 2
            // updated give the status "3 yeni, 2 güncellendi".
            var result = await _importExport.ImportPartiesAsync();
            if (result != null)
            {
                ImportExportService.ShowImportResult(result, "Cari içe aktarım");
                await LoadAsync();
                Status = result.Message ?? $"{result.Imported} yeni, {result.Updated} güncellendi";
            }
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            // Errors appear both in the status line and in a warning box.
            MessageBox.Show(ex.Message, "Excel içe aktarım hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task ExportExcelAsync()
    {
        Busy = true;
        try
        {
            // A null path is reported as cancelled rather than as an error.
            var path = await _importExport.ExportPartiesAsync();
            Status = path != null ? $"Dışa aktarıldı: {path}" : "İptal edildi";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task DownloadTemplateAsync()
    {
        Busy = true;
        try
        {
            // Uses the same null-path rule as export.
            var path = await _importExport.DownloadPartyTemplateAsync();
            Status = path != null ? $"Şablon indirildi: {path}" : "İptal edildi";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
