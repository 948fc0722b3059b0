/*
 * A generic base and three list screens for parties, sales documents and stock balances share
 * Items, Search, Status and Busy. Busy forces a command re-query and drives IsEmpty, which is true
 * only when not busy and Items is empty. Because changes to the Items collection do not raise
 * IsEmpty, derived classes call NotifyListChanged after refilling it. Party search is debounced
 * and reloads from the server, with a load counter so only the newest answer lands. Stock search
 * is debounced but filters a cached row set. Selecting a document fetches its full record and
 * copies it into the selected row.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BridaVex.Erp.Views;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

public abstract class ListViewModelBase<T> : ViewModelBase
{
    /// <summary>
    /// Shared by derived classes for their server calls.
    /// </summary>
    protected readonly ApiClient Api;
    public ObservableCollection<T> Items { get; } = new();

    protected ListViewModelBase(ApiClient api)
    {
        Api = api;
    }

    private string _search = "";
    public virtual string Search
    {
        get => _search;
        set => SetField(ref _search, value);
    }

    /// <summary>
    /// <see cref="Search"/> değerini, türetilmiş sınıfların setter'ındaki
    /// debounce akışını tetiklemeden ayarlar.
    /// </summary>
    protected void SetSearchSilent(string? value)
    {
        // The field is written directly so the virtual setter and its debounce are skipped. Null
        // becomes "", so Search never returns null, and the change is raised even when the value
        // is unchanged.
        _search = value ?? "";
        OnPropertyChanged(nameof(Search));
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        set
        {
            if (SetField(ref _busy, value))
            {
                // IsEmpty depends on Busy, so it is raised here; this hides the empty placeholder
                // while a load runs.
                OnPropertyChanged(nameof(IsEmpty));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsEmpty => !Busy && Items.Count == 0;
    /// <summary>
    /// Starts as null!, and every derived class shown assigns it in its constructor through the
    /// protected setter.
    /// </summary>
    public ICommand RefreshCommand { get; protected set; } = null!;

    protected void NotifyListChanged() => OnPropertyChanged(nameof(IsEmpty));

    protected abstract Task LoadAsync();
}

/// <summary>
/// Parties list with server-side search and debounce, an editor opened through a delegate or a
/// dialog, delete, and Excel import, export and template download.
/// </summary>
public sealed class PartiesViewModel : ListViewModelBase<PartyDto>
{
    private PartyDto? _selectedParty;
    private readonly ImportExportService _importExport;
    /// <summary>
    /// Holds the pending debounce delay; it is cancelled and replaced on every change of Search.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    private int _searchDebounceVersion;
    /// <summary>
    /// Bumped by each LoadAsync call and compared after the await to decide whether that load may
    /// still touch the UI.
    /// </summary>
    private int _loadVersion;

    public PartiesViewModel(ApiClient api) : base(api)
    {
        _importExport = new ImportExportService(api);
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        // A null party tells OpenEditorAsync to create a new record.
        NewCommand = new RelayCommand(async () => await OpenEditorAsync(null), () => !Busy);
        EditCommand = new RelayCommand(async () => await OpenEditorAsync(SelectedParty), () => !Busy && SelectedParty != null);
        DeleteCommand = new RelayCommand(async () => await DeleteAsync(), () => !Busy && SelectedParty != null);
        ImportExcelCommand = new RelayCommand(async () => await ImportExcelAsync(), () => !Busy);
        ExportExcelCommand = new RelayCommand(async () => await ExportExcelAsync(), () => !Busy);
        DownloadTemplateCommand = new RelayCommand(async () => await DownloadTemplateAsync(), () => !Busy);
    }

    /// <summary>
    /// Cari ekleme/düzenleme için sayfa açan delege.
    /// Atanmazsa dialog'a düşülür.
    /// </summary>
    public Func<PartyDto?, Task<bool>>? OpenPageAsync { get; set; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ImportExcelCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand DownloadTemplateCommand { get; }

    public PartyDto? SelectedParty
    {
        get => _selectedParty;
        set => SetField(ref _selectedParty, value);
    }

    public override string Search
    {
        get => base.Search;
        set
        {
            // The equality check keeps a reset to the same text from scheduling a reload.
            if (base.Search == value)
                return;
            base.Search = value;
            ScheduleSearchDebounce();
        }
    }

    private void ScheduleSearchDebounce()
    {
        // Cancelling the previous source makes its pending Task.Delay throw, so that older
        // debounce exits.
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _searchDebounceCts = cts;
        // The version number is a second guard: even if a delay finished before its cancel took
        // effect, only the newest version passes the check.
        var version = Interlocked.Increment(ref _searchDebounceVersion);
        // Discarded on purpose; LoadAsync catches its own exceptions and the cancel exception is
        // caught in DebouncedSearchAsync.
        _ = DebouncedSearchAsync(version, cts.Token);
    }

    private async Task DebouncedSearchAsync(int version, CancellationToken token)
    {
        try
        {
            // Example: typing "abc" quickly schedules versions 1, 2 and 3. Only version 3 survives
            // the 300 ms wait and calls LoadAsync.
            await Task.Delay(300, token);
            if (token.IsCancellationRequested || version != _searchDebounceVersion)
                return;
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            // Yeni yazı geldi; yeni debounce devraldı.
        }
    }

    protected override async Task LoadAsync()
    {
        // Only the newest load fills the list and clears Busy, so a slower answer for older search
        // text cannot replace it.
        var version = ++_loadVersion;
        Busy = true;
        Status = "Yükleniyor...";
        try
        {
            // Search is read when the request starts, so the answer matches the text typed at that
            // moment.
            var list = await Api.GetPartiesAsync(Search);
            // Example: load 1 for "a" and load 2 for "ab" overlap. If load 1 answers last, 1 ≠ 2,
            // so it returns without touching Items, Status or Busy.
            if (version != _loadVersion)
                return;
            Items.Clear();
            foreach (var p in list)
                Items.Add(p);
            Status = $"{Items.Count} cari";
            NotifyListChanged();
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
        // OpenPageAsync takes precedence when it is assigned, and the editor dialog is used
        // otherwise. Either one returns true only when the user saved.
        var saved = OpenPageAsync != null
            ? await OpenPageAsync(party)
            : await EditorDialogService.ShowPartyEditorAsync(Api, party);
        if (saved)
        {
            await LoadAsync();
            // This is set after LoadAsync so it replaces the "{n} cari" count message.
            Status = party == null ? "Cari eklendi" : "Cari güncellendi";
        }
    }

    private async Task DeleteAsync()
    {
        if (SelectedParty == null) return;
        if (MessageBox.Show($"{SelectedParty.Title} silinsin mi?", "Cari sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Busy = true;
        try
        {
            // SelectedParty is read again after the confirmation box closes.
            await Api.DeletePartyAsync(SelectedParty.Id);
            // When it is the newest load, LoadAsync clears Busy in its own finally, before this
            // method's finally runs.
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
            var result = await _importExport.ImportPartiesAsync();
            // A null result leaves the list and Status untouched.
            if (result != null)
            {
                ImportExportService.ShowImportResult(result, "Cari içe aktarım");
                await LoadAsync();
                // The server's message wins; without one, the imported and updated counts are
                // shown.
                Status = result.Message ?? $"{result.Imported} yeni, {result.Updated} güncellendi";
            }
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            MessageBox.Show(ex.Message, "Excel içe aktarım hatası",
                MessageBoxButton.OK, MessageBoxImage.Warning);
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
            var path = await _importExport.ExportPartiesAsync();
            // A null path is reported as cancelled.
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

/// <summary>
/// Lists the latest 80 sales documents, loads full detail for the selected one, and sends it to
/// e-Dönüşüm.
/// </summary>
public sealed class DocumentsViewModel : ListViewModelBase<DocumentDto>
{
    public DocumentsViewModel(ApiClient api) : base(api)
    {
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        // Calling with no argument passes a null forceType, so the server chooses e-Fatura or
        // e-Arşiv.
        SendEdonusumCommand = new RelayCommand(async () => await SendEdonusumAsync(), () => !Busy && SelectedItem != null);
        SendEarsivCommand = new RelayCommand(async () => await SendEdonusumAsync("EARSIV"), () => !Busy && SelectedItem != null);
        SendEfaturaCommand = new RelayCommand(async () => await SendEdonusumAsync("EFATURA"), () => !Busy && SelectedItem != null);
    }

    public ICommand SendEdonusumCommand { get; }
    public ICommand SendEarsivCommand { get; }
    public ICommand SendEfaturaCommand { get; }

    private DocumentDto? _selectedItem;
    public DocumentDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetField(ref _selectedItem, value)) return;
            if (value != null)
                _ = LoadDetailAsync(value.Id);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    protected override async Task LoadAsync()
    {
        Busy = true;
        Status = "Yükleniyor...";
        try
        {
            var docs = await Api.GetDocumentsAsync("SALES", 80);
            // The id is captured before Items is replaced. The row with the same id is then
            // selected again, and if that id is gone, FirstOrDefault yields null and the selection
            // clears.
            var selectedId = SelectedItem?.Id;
            Items.Clear();
            foreach (var d in docs)
                Items.Add(d);
            Status = $"{Items.Count} belge";
            NotifyListChanged();
            if (selectedId != null)
            {
                SelectedItem = Items.FirstOrDefault(d => d.Id == selectedId);
            }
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

    private async Task LoadDetailAsync(string id)
    {
        try
        {
            var full = await Api.GetDocumentAsync(id);
            // The result is dropped if the user has since selected another document, so a slow
            // answer for an earlier click cannot overwrite the current row.
            if (full is null || SelectedItem?.Id != id) return;

            // The full record is copied onto the existing row object, so the row in Items shows it
            // too. Null collections become empty lists so the detail view always has lists to bind
            // to.
            SelectedItem.Lines = full.Lines ?? new List<DocumentLineDto>();
            SelectedItem.Payments = full.Payments ?? new List<DocumentPaymentDto>();
            SelectedItem.WorkflowStatus = full.WorkflowStatus;
            SelectedItem.PaymentStatus = full.PaymentStatus;
            SelectedItem.FiscalReceiptNo = full.FiscalReceiptNo;
            SelectedItem.EdonusumType = full.EdonusumType;
            SelectedItem.EdonusumStatus = full.EdonusumStatus;
            SelectedItem.GibUuid = full.GibUuid;
            SelectedItem.GibEnvelopeId = full.GibEnvelopeId;
            SelectedItem.SentAt = full.SentAt;
            SelectedItem.Party = full.Party;
            SelectedItem.Subtotal = full.Subtotal;
            SelectedItem.GrandTotal = full.GrandTotal;
            SelectedItem.Discount = full.Discount;
            SelectedItem.TaxTotal = full.TaxTotal;
            SelectedItem.PaidTotal = full.PaidTotal;
            SelectedItem.RemainingTotal = full.RemainingTotal;
            SelectedItem.Notes = full.Notes;
            // The reference is unchanged, so SetField would not notify. Raising the change
            // directly makes bindings through SelectedItem re-read the copied values.
            OnPropertyChanged(nameof(SelectedItem));
        }
        catch (Exception ex)
        {
            // Detail errors only reach Status; no dialog is shown.
            Status = ex.Message;
        }
    }

    private async Task SendEdonusumAsync(string? forceType = null)
    {
        if (SelectedItem is null) return;
        var label = forceType switch
        {
            "EFATURA" => "e-Fatura",
            "EARSIV" => "e-Arşiv",
            _ => "e-Fatura / e-Arşiv (otomatik)",
        };
        if (MessageBox.Show(
                $"{SelectedItem.DocumentNumber} belgesi için {label} oluşturulsun ve Doğan e-Dönüşüm'e gönderilsin mi?\n\nŞirket VKN ve Doğan ayarları gerekli.",
                "e-Fatura gönder",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Busy = true;
        Status = "e-Fatura gönderiliyor...";
        try
        {
            // SelectedItem is read again after the confirmation box closes.
            var result = await Api.SendEdonusumAsync(SelectedItem.Id, forceType);
            Status = $"{result.EdonusumType} gönderildi · {result.InvoiceId}";
            MessageBox.Show(
                $"{result.EdonusumType} gönderildi.\nFatura no: {result.InvoiceId}\nBelge Kimliği: {result.Uuid}",
                "Başarılı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            await LoadAsync();
            if (result.Document is not null)
            {
                // After the reload, the returned document is selected by id. If it is not among
                // the 80 loaded rows, the returned object itself is used.
                SelectedItem = Items.FirstOrDefault(d => d.Id == result.Document.Id) ?? result.Document;
            }
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            MessageBox.Show(ex.Message, "e-Fatura hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }
}

/// <summary>
/// Loads up to 200 stock balances into a cache and filters them in memory as the user types. It
/// also opens a modal stock-in or stock-out window for the selected row.
/// </summary>
public sealed class StockViewModel : ListViewModelBase<StockBalanceDto>
{
    private CancellationTokenSource? _searchDebounceCts;
    private int _searchDebounceVersion;
    private StockBalanceDto? _selectedItem;
    /// <summary>
    /// The full unfiltered rows from the last load; Items holds only the rows that pass the current
    /// filter.
    /// </summary>
    private List<StockBalanceDto> _allRows = new();

    public StockViewModel(ApiClient api) : base(api)
    {
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        StockInCommand = new RelayCommand(() => OpenMovement(true), () => !Busy && SelectedItem != null);
        StockOutCommand = new RelayCommand(() => OpenMovement(false), () => !Busy && SelectedItem != null);
    }

    public ICommand StockInCommand { get; }
    public ICommand StockOutCommand { get; }

    public StockBalanceDto? SelectedItem
    {
        get => _selectedItem;
        set { if (SetField(ref _selectedItem, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public override string Search
    {
        get => base.Search;
        set
        {
            if (base.Search == value)
                return;
            base.Search = value;
            ScheduleSearchDebounce();
        }
    }

    private void ScheduleSearchDebounce()
    {
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _searchDebounceCts = cts;
        var version = Interlocked.Increment(ref _searchDebounceVersion);
        _ = DebouncedFilterAsync(version, cts.Token);
    }

    private async Task DebouncedFilterAsync(int version, CancellationToken token)
    {
        try
        {
            // Unlike party search, this wait leads to no server call, only to a filter over the
            // cached rows.
            await Task.Delay(250, token);
            if (token.IsCancellationRequested || version != _searchDebounceVersion)
                return;
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Items is rebuilt from the cache on every call. Search is trimmed and matched
    /// case-insensitively as a substring of item name or code, and a missing Item counts as empty
    /// text. For example, "b-1" matches code "AB-12", and blank search keeps every row.
    /// </summary>
    private void ApplyFilter()
    {
        Items.Clear();
        foreach (var x in _allRows)
        {
            if (!string.IsNullOrWhiteSpace(Search))
            {
                var s = Search.Trim();
                if (!(x.Item?.Name ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)
                    && !(x.Item?.Code ?? "").Contains(s, StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            Items.Add(x);
        }

        // The wording tells an unfiltered count apart from a filtered one.
        Status = string.IsNullOrWhiteSpace(Search)
            ? $"{Items.Count} stok satırı"
            : $"{Items.Count} sonuç (filtre)";
        NotifyListChanged();
    }

    protected override async Task LoadAsync()
    {
        Busy = true;
        Status = "Yükleniyor...";
        try
        {
            var rows = await Api.GetStockBalancesAsync(200);
            // Copied to a list so later filters re-read the cached rows instead of enumerating the
            // API result again.
            _allRows = rows.ToList();
            ApplyFilter();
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

    private void OpenMovement(bool inbound)
    {
        if (SelectedItem == null)
            return;
        // The callback reloads balances and then reapplies the current filter; the window is modal
        // and owned by the main window.
        var vm = new StockMovementViewModel(Api, SelectedItem, inbound, () => _ = LoadAsync());
        new StockMovementWindow(vm) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
