/*
 * Manages the restaurant's external ordering platforms through `ApiClient`: platform accounts,
 * links from platform item ids to local items, an inbox of incoming platform orders that can be
 * retried, and restaurant tables. `LoadAsync` refreshes platforms, the inbox and tables in order,
 * then the mappings of the selected platform. Selecting a platform starts a mapping reload on its
 * own. A mapping can only be saved once `ResolveItemAsync` has turned the typed item code into a
 * `ResolvedItem`, and any edit of the code clears it again. The shared `Busy` flag gates every
 * command.
 */
using System.Collections.ObjectModel;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

public sealed class PlatformsViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private bool _busy;
    private ExternalPlatformDto? _selectedPlatform;
    private PlatformOrderInboxDto? _selectedInbox;
    private ItemDto? _resolvedItem;
    private string _status = "";
    private string _platformName = "";
    /// <summary>
    /// Defaults to the first entry of `PlatformTypes`, so the type selector opens with a valid
    /// value.
    /// </summary>
    private string _platformType = "TRENDYOL_YEMEK";
    private string _platformApiKey = "";
    private string _platformApiSecret = "";
    private string _externalItemId = "";
    private string _itemCode = "";
    private string _tableCode = "";
    private string _tableName = "";
    private string _tableArea = "Salon";
    /// <summary>
    /// Form default that `SaveTableAsync` restores after each successful save.
    /// </summary>
    private int _tableSeats = 4;
    /// <summary>
    /// Counter that `LoadMappingsAsync` increments per call; only the call holding the latest value
    /// may fill `Mappings`.
    /// </summary>
    private int _mappingsVersion;

    public ObservableCollection<ExternalPlatformDto> Platforms { get; } = new();
    public ObservableCollection<PlatformMappingDto> Mappings { get; } = new();
    public ObservableCollection<PlatformOrderInboxDto> Inbox { get; } = new();
    public ObservableCollection<RestaurantTableDto> RestaurantTables { get; } = new();
    public ObservableCollection<string> PlatformTypes { get; }
    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand SavePlatformCommand { get; }
    public System.Windows.Input.ICommand SaveMappingCommand { get; }
    public System.Windows.Input.ICommand ResolveItemCommand { get; }
    public System.Windows.Input.ICommand SaveTableCommand { get; }
    public System.Windows.Input.ICommand RetryInboxAsSaleCommand { get; }
    public System.Windows.Input.ICommand RetryInboxAsSessionCommand { get; }

    public PlatformsViewModel(ApiClient api)
    {
        _api = api;
        // The fixed set of type codes offered in the selector and sent unchanged as `Type`.
        PlatformTypes = new ObservableCollection<string>(
            ["TRENDYOL_YEMEK", "YEMEKSEPETI", "GETIRYEMEK", "FOOD_DELIVERY", "MEAL_CARD"]);
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        SavePlatformCommand = new RelayCommand(async () => await SavePlatformAsync(), () => !Busy);
        // Mapping needs both a target platform and an item already resolved by Find; a typed code
        // alone is not enough.
        SaveMappingCommand = new RelayCommand(async () => await SaveMappingAsync(), () => !Busy && SelectedPlatform is not null && ResolvedItem is not null);
        ResolveItemCommand = new RelayCommand(async () => await ResolveItemAsync(), () => !Busy && !string.IsNullOrWhiteSpace(ItemCode));
        // Tables need a non-blank code and name; the area may be blank.
        SaveTableCommand = new RelayCommand(async () => await SaveTableAsync(), () => !Busy && !string.IsNullOrWhiteSpace(TableCode) && !string.IsNullOrWhiteSpace(TableName));
        // Both retry commands call the same method and differ only in the mode string sent to the
        // server.
        RetryInboxAsSaleCommand = new RelayCommand(async () => await RetryInboxAsync("SALE"), () => !Busy && SelectedInbox is not null);
        RetryInboxAsSessionCommand = new RelayCommand(async () => await RetryInboxAsync("SESSION"), () => !Busy && SelectedInbox is not null);
    }

    public string Status { get => _status; set => SetField(ref _status, value); }
    public bool Busy
    {
        get => _busy;
        // Re-queries CanExecute only on a real change, so all command buttons follow `Busy`.
        set { if (SetField(ref _busy, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }
    public ExternalPlatformDto? SelectedPlatform
    {
        get => _selectedPlatform;
        // Selecting a platform starts a mapping reload that is not awaited, and it runs outside
        // the Busy guard. It shows its own errors in Status.
        set { if (SetField(ref _selectedPlatform, value)) _ = LoadMappingsAsync(); }
    }
    public PlatformOrderInboxDto? SelectedInbox
    {
        get => _selectedInbox;
        // Retry commands depend on `SelectedInbox`, so a change must re-query their CanExecute.
        set { if (SetField(ref _selectedInbox, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }
    public string PlatformName { get => _platformName; set => SetField(ref _platformName, value); }
    public string PlatformType { get => _platformType; set => SetField(ref _platformType, value); }
    public string PlatformApiKey { get => _platformApiKey; set => SetField(ref _platformApiKey, value); }
    public string PlatformApiSecret { get => _platformApiSecret; set => SetField(ref _platformApiSecret, value); }
    public string ExternalItemId { get => _externalItemId; set => SetField(ref _externalItemId, value); }

    public string ItemCode
    {
        get => _itemCode;
        set
        {
            if (SetField(ref _itemCode, value))
            {
                // Clearing the resolved item whenever the code changes keeps a mapping from being
                // saved against an item found for an earlier code.
                ResolvedItem = null;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ItemDto? ResolvedItem
    {
        get => _resolvedItem;
        private set
        {
            if (SetField(ref _resolvedItem, value))
            {
                // The label is computed, so its change must be raised by hand whenever
                // `ResolvedItem` changes.
                OnPropertyChanged(nameof(ResolvedItemLabel));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string ResolvedItemLabel => ResolvedItem is null
        ? "Ürün seçilmedi — kod yazıp Bul"
        : $"{ResolvedItem.Code} — {ResolvedItem.Name}";

    public string TableCode { get => _tableCode; set => SetField(ref _tableCode, value); }
    public string TableName { get => _tableName; set => SetField(ref _tableName, value); }
    public string TableArea { get => _tableArea; set => SetField(ref _tableArea, value); }
    public int TableSeats { get => _tableSeats; set => SetField(ref _tableSeats, value); }

    /// <summary>
    /// The steps run one after another, so a failure in one stops the rest and shows the exception
    /// message in `Status`.
    /// </summary>
    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            Platforms.Clear();
            foreach (var p in await _api.GetExternalPlatformsAsync())
                Platforms.Add(p);
            await LoadInboxAsync();
            await LoadRestaurantTablesAsync();
            // Counts from all three lists, for example "3 platform, 5 inbox, 2 masa".
            Status = $"{Platforms.Count} platform, {Inbox.Count} inbox, {RestaurantTables.Count} masa";
            // Mappings reload only when a platform stays selected; with none, the mapping list is
            // left as it was.
            if (SelectedPlatform is not null)
                await LoadMappingsAsync();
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

    private async Task LoadMappingsAsync()
    {
        // Only the newest load fills the list, so two quick selections do not mix their rows.
        var version = ++_mappingsVersion;
        // Clears before the null check so deselecting a platform also empties the list.
        Mappings.Clear();
        if (SelectedPlatform is null)
            return;
        try
        {
            var list = await _api.GetPlatformMappingsAsync(SelectedPlatform.Id);
            // A newer call started while this one waited, so these rows belong to an older
            // selection and are dropped.
            if (version != _mappingsVersion)
                return;
            foreach (var m in list)
                Mappings.Add(m);
        }
        catch (Exception ex)
        {
            // Errors here do not touch `Busy`, because this method never sets it.
            Status = ex.Message;
        }
    }

    private async Task SavePlatformAsync()
    {
        Busy = true;
        try
        {
            // Blank key and secret are sent as null, not as empty strings; the name and type are
            // not checked here.
            await _api.CreateExternalPlatformAsync(new ExternalPlatformRequest
            {
                Name = PlatformName,
                Type = PlatformType,
                ApiKey = string.IsNullOrWhiteSpace(PlatformApiKey) ? null : PlatformApiKey.Trim(),
                ApiSecret = string.IsNullOrWhiteSpace(PlatformApiSecret) ? null : PlatformApiSecret.Trim()
            });
            Status = "Platform kaydedildi";
            PlatformName = "";
            PlatformApiKey = "";
            PlatformApiSecret = "";
            // Reloads everything so the new platform appears; the nested call clears `Busy` itself
            // in its finally block.
            await LoadAsync();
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

    private async Task ResolveItemAsync()
    {
        Busy = true;
        try
        {
            var q = ItemCode.Trim();
            var matches = await _api.SearchItemsAsync(q, 20);
            // Asks for up to 20 matches and prefers an exact code match ignoring case; for
            // example, searching "a1" with results [A10, A1] picks A1, while [A10, A12] picks A10.
            ResolvedItem = matches.FirstOrDefault(i => string.Equals(i.Code, q, StringComparison.OrdinalIgnoreCase))
                           ?? matches.FirstOrDefault();
            Status = ResolvedItem is null ? $"Ürün bulunamadı: {q}" : $"Eşlenecek: {ResolvedItemLabel}";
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

    private async Task SaveMappingAsync()
    {
        // Checked again because the method can also run when the command's CanExecute is stale.
        if (SelectedPlatform is null || ResolvedItem is null)
            return;
        // The id is read before the await, because the fields below are reset after the call
        // returns.
        var itemId = ResolvedItem.Id;
        Busy = true;
        try
        {
            await _api.SavePlatformMappingAsync(new PlatformMappingRequest
            {
                PlatformId = SelectedPlatform.Id,
                ItemId = itemId,
                ExternalItemId = ExternalItemId
            });
            Status = "Ürün eşlemesi kaydedildi";
            ExternalItemId = "";
            // Clearing the code already nulls `ResolvedItem` through its setter; the next line
            // makes that reset explicit.
            ItemCode = "";
            ResolvedItem = null;
            // Reloads only the mappings; platforms, inbox and tables are left untouched.
            await LoadMappingsAsync();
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

    private async Task LoadInboxAsync()
    {
        Inbox.Clear();
        // Loads inbox rows with a null argument and replaces the whole list.
        foreach (var row in await _api.GetRestaurantPlatformOrdersAsync(null))
            Inbox.Add(row);
    }

    private async Task LoadRestaurantTablesAsync()
    {
        RestaurantTables.Clear();
        foreach (var row in await _api.GetRestaurantTablesAsync())
            RestaurantTables.Add(row);
    }

    private async Task SaveTableAsync()
    {
        Busy = true;
        try
        {
            // Seats are clamped to at least 1, so 0 or -3 is sent as 1; code, name and area are
            // trimmed.
            await _api.CreateRestaurantTableAsync(new RestaurantTableRequest
            {
                Code = TableCode.Trim(),
                Name = TableName.Trim(),
                Area = TableArea.Trim(),
                Seats = Math.Max(1, TableSeats)
            });
            // Form fields go back to the same defaults as the field initializers.
            TableCode = "";
            TableName = "";
            TableArea = "Salon";
            TableSeats = 4;
            Status = "Masa kaydedildi";
            await LoadRestaurantTablesAsync();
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

    private async Task RetryInboxAsync(string mode)
    {
        if (SelectedInbox is null)
            return;
        Busy = true;
        try
        {
            // The mode string tells the server to turn the order into a sale or a session; only
            // the inbox list is reloaded afterwards.
            await _api.RetryRestaurantPlatformOrderAsync(SelectedInbox.Id, new RetryPlatformOrderRequest { Mode = mode });
            Status = mode == "SESSION" ? "Sipariş adisyona aktarıldı" : "Sipariş satışa aktarıldı";
            await LoadInboxAsync();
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
