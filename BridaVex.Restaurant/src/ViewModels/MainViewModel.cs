/*
 * Drives the restaurant screen. It holds the signed-in state and the lists of tables, active
 * sessions, session lines, menu items, platform orders, kitchen queue and cash registers, and
 * turns UI commands into API calls, each followed by a full reload. Login runs through the login
 * view model's callback, or from a stored token at construction; it configures the clients, starts
 * the heartbeat, checks the license, does a first refresh and then starts a 15-second inbox poll.
 * RefreshAsync reloads every list in a fixed order and finds the previous selections again by id,
 * so the user keeps their place. Logout stops the timer, the heartbeat and the fiscal hosts,
 * clears the stored token and empties the lists.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using BridaVex.Licensing.Services;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.Services.Yazarkasa;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Restaurant.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The single API client handed to the login, fiscal device and menu view models and to the
    /// heartbeat. Configure on it changes the base URL and token for all of them.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly LicenseApiClient _licenseApi = new();
    private readonly LicenseStateService _licenseState;
    private readonly SessionHeartbeatService _heartbeat;
    /// <summary>
    /// Started by StartYazarkasaIfNeededAsync only when the fiscal device license flag is enabled.
    /// StopYazarkasaHosts stops it on logout.
    /// </summary>
    private readonly YazarkasaHostManager _yazarkasa = new();
    /// <summary>
    /// Created in the constructor but started only after the first post-login refresh finishes.
    /// Logout stops it.
    /// </summary>
    private readonly DispatcherTimer _inboxTimer;

    private bool _isLoggedIn;
    private bool _busy;
    private string _status = "Hazır";
    private string _userLabel = "";
    private string _itemSearch = "";
    private string _tableSearch = "";
    /// <summary>
    /// "Tumu" is the no-filter sentinel: LoadItemsAsync and ApplyPlatformFilter compare against it
    /// literally, and both choice lists put it first.
    /// </summary>
    private string _selectedCategory = "Tumu";
    private string _platformSourceFilter = "Tumu";
    private RestaurantTableDto? _selectedTable;
    private RestaurantTableDto? _moveTargetTable;
    private RestaurantSessionDto? _selectedSession;
    private RestaurantSessionDto? _mergeTargetSession;
    private RestaurantSessionLineDto? _selectedSessionLine;
    private ItemDto? _selectedItem;
    private PlatformOrderInboxDto? _selectedPlatformOrder;
    private CashRegisterDto? _selectedCashRegister;
    /// <summary>
    /// These two ids are what the move and merge command guards read. They are filled from
    /// MoveTargetTable and MergeTargetSession, or bound directly.
    /// </summary>
    private string _targetTableId = "";
    private string _mergeTargetSessionId = "";
    /// <summary>
    /// Quantity for the next added item. It is reset to 1 after each add and whenever a different
    /// item is picked.
    /// </summary>
    private double _selectedQuantity = 1;
    private string _selectedLineNote = "";
    private bool _appsExpanded;
    /// <summary>
    /// Page key read by the Is*Active properties. It is changed only through SelectRestPage and
    /// ShowFiscalDevicesPage.
    /// </summary>
    private string _restPage = "salon";
    private object? _embeddedView;

    public ObservableCollection<RestaurantTableDto> Tables { get; } = new();
    public ObservableCollection<RestaurantSessionDto> Sessions { get; } = new();
    public ObservableCollection<RestaurantSessionLineDto> SessionLines { get; } = new();
    public ObservableCollection<ItemDto> Items { get; } = new();
    public ObservableCollection<PlatformOrderInboxDto> PlatformOrders { get; } = new();
    /// <summary>
    /// PlatformOrders narrowed by PlatformSourceFilter. ApplyPlatformFilter rebuilds it as a whole;
    /// it is never edited on its own.
    /// </summary>
    public ObservableCollection<PlatformOrderInboxDto> FilteredPlatformOrders { get; } = new();
    public ObservableCollection<KitchenQueueItemDto> KitchenQueue { get; } = new();
    /// <summary>
    /// Rebuilt on each LoadItemsAsync from the categories found in the current search results, with
    /// "Tumu" always first.
    /// </summary>
    public ObservableCollection<string> Categories { get; } = ["Tumu"];
    public ObservableCollection<string> PlatformSourceFilters { get; } =
        ["Tumu", "TRENDYOL", "YEMEKSEPETI", "GETIRYEMEK"];
    public ObservableCollection<CashRegisterDto> CashRegisters { get; } = new();

    public MainViewModel()
    {
        // Settings are read here so the clients are configured before any command can run.
        // OnLoggedIn reads them again so it picks up whatever is stored at that moment.
        var s = SettingsService.Load();
        _api.Configure(s.ApiBaseUrl, s.Token);
        _licenseApi.Configure(s.ApiBaseUrl);
        _licenseState = new LicenseStateService(_licenseApi);
        _heartbeat = new SessionHeartbeatService(_api);
        LoginVm = new LoginViewModel(_api, OnLoggedIn);
        FiscalDevicesVm = new FiscalDevicesViewModel(_api);

        // The CanExecute predicates read IsLoggedIn, Busy and the current selections. WPF
        // re-evaluates them when the setters below call CommandManager.InvalidateRequerySuggested,
        // and the !Busy term lets only one API command run at a time from the UI.
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(),
            () => IsLoggedIn && !Busy);
        OpenTableSessionCommand = new RelayCommand(async () => await OpenTableSessionAsync(),
            () => IsLoggedIn && SelectedTable != null && !Busy);
        AddItemToSessionCommand = new RelayCommand(async () => await AddItemToSessionAsync(),
            () => IsLoggedIn && SelectedItem != null && CurrentSession != null && !Busy);
        // Both close commands share one method and differ only in the payment method string sent
        // to the server.
        CloseSessionCashCommand = new RelayCommand(async () => await CloseSessionAsync("CASH"),
            () => IsLoggedIn && CurrentSession != null && !Busy);
        CloseSessionCardCommand = new RelayCommand(async () => await CloseSessionAsync("CARD"),
            () => IsLoggedIn && CurrentSession != null && !Busy);
        // The three retry commands differ only in the mode string, which also picks the status
        // message afterwards.
        RetryInboxAsSaleCommand = new RelayCommand(async () => await RetryInboxAsync("SALE"),
            () => IsLoggedIn && SelectedPlatformOrder != null && !Busy);
        RetryInboxAsSessionCommand = new RelayCommand(async () => await RetryInboxAsync("SESSION"),
            () => IsLoggedIn && SelectedPlatformOrder != null && !Busy);
        RetryInboxAsDraftCommand = new RelayCommand(async () => await RetryInboxAsync("DRAFT"),
            () => IsLoggedIn && SelectedPlatformOrder != null && !Busy);
        IncreaseLineQuantityCommand = new RelayCommand(async () => await ChangeSelectedLineQuantityAsync(1),
            () => IsLoggedIn && SelectedSessionLine != null && !Busy);
        DecreaseLineQuantityCommand = new RelayCommand(async () => await ChangeSelectedLineQuantityAsync(-1),
            () => IsLoggedIn && SelectedSessionLine != null && !Busy);
        DeleteLineCommand = new RelayCommand(async () => await DeleteSelectedLineAsync(),
            () => IsLoggedIn && SelectedSessionLine != null && !Busy);
        SendToKitchenCommand = new RelayCommand(async () => await UpdateSessionStatusAsync("SENT_TO_KITCHEN"),
            () => IsLoggedIn && CurrentSession != null && !Busy);
        MarkSessionReadyCommand = new RelayCommand(async () => await UpdateSessionStatusAsync("READY"),
            () => IsLoggedIn && CurrentSession != null && !Busy);
        MoveTableCommand = new RelayCommand(async () => await MoveTableAsync(),
            () => IsLoggedIn && CurrentSession != null && !Busy && !string.IsNullOrWhiteSpace(TargetTableId));
        MergeSessionCommand = new RelayCommand(async () => await MergeSessionAsync(),
            () => IsLoggedIn && CurrentSession != null && !Busy && !string.IsNullOrWhiteSpace(MergeTargetSessionId));
        // The page key arrives as the command parameter. Anything that is not a string, null
        // included, falls back to "salon".
        SelectRestPageCommand = new RelayCommand(p => SelectRestPage(p as string ?? "salon"), _ => IsLoggedIn);
        LogoutCommand = new RelayCommand(Logout, () => IsLoggedIn);
        LaunchPosCommand = new RelayCommand(() => AppLauncher.LaunchOrWarn(BridaVexApp.Pos), () => IsLoggedIn);
        LaunchErpCommand = new RelayCommand(() => AppLauncher.LaunchOrWarn(BridaVexApp.Erp), () => IsLoggedIn);
        LaunchControlPanelCommand = new RelayCommand(() => AppLauncher.LaunchOrWarn(BridaVexApp.ControlPanel),
            () => IsLoggedIn);

        // The child page view models are given this instance; MenuVm also gets the API client
        // directly.
        FloorPlanVm = new FloorPlanViewModel(this);
        SessionDetailVm = new SessionDetailViewModel(this);
        PlatformInboxVm = new PlatformInboxViewModel(this);
        KitchenVm = new KitchenViewModel(this);
        MenuVm = new MenuViewModel(this, _api);
        SettingsVm = new SettingsViewModel(this);

        _inboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The poll reloads only platform orders. It skips ticks while logged out or while a
        // command is running, so it never overlaps a command's refresh.
        _inboxTimer.Tick += async (_, _) =>
        {
            if (!IsLoggedIn || Busy) return;
            // Errors are swallowed so that an exception does not escape this async event handler
            // onto the dispatcher; the next tick simply tries again.
            try
            {
                await LoadPlatformOrdersAsync();
            }
            catch
            {
                /* ignore */
            }
        };

        // A token kept from the last login resumes that session.
        if (!string.IsNullOrWhiteSpace(s.Token))
            OnLoggedIn();
    }

    public LoginViewModel LoginVm { get; }
    public FloorPlanViewModel FloorPlanVm { get; }
    public SessionDetailViewModel SessionDetailVm { get; }
    public PlatformInboxViewModel PlatformInboxVm { get; }
    public KitchenViewModel KitchenVm { get; }
    public MenuViewModel MenuVm { get; }
    public SettingsViewModel SettingsVm { get; }

    public ICommand RefreshCommand { get; }
    public ICommand OpenTableSessionCommand { get; }
    public ICommand AddItemToSessionCommand { get; }
    public ICommand CloseSessionCashCommand { get; }
    public ICommand CloseSessionCardCommand { get; }
    public ICommand RetryInboxAsSaleCommand { get; }
    public ICommand RetryInboxAsSessionCommand { get; }
    public ICommand RetryInboxAsDraftCommand { get; }
    public ICommand IncreaseLineQuantityCommand { get; }
    public ICommand DecreaseLineQuantityCommand { get; }
    public ICommand DeleteLineCommand { get; }
    public ICommand SendToKitchenCommand { get; }
    public ICommand MarkSessionReadyCommand { get; }
    public ICommand MoveTableCommand { get; }
    public ICommand MergeSessionCommand { get; }
    public ICommand SelectRestPageCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand LaunchPosCommand { get; }
    public ICommand LaunchErpCommand { get; }
    public ICommand LaunchControlPanelCommand { get; }

    public bool IsSalonActive => _restPage == "salon";
    public bool IsSessionActive => _restPage == "adisyon";
    public bool IsInboxActive => _restPage == "inbox";
    public bool IsKitchenActive => _restPage == "kitchen";
    public bool IsMenuActive => _restPage == "menu";
    public bool IsSettingsActive => _restPage == "settings";
    public bool IsFiscalActive => _restPage == "fiscal";
    public bool IsAppsExpanded => _appsExpanded;
    /// <summary>
    /// True for each dashboard page key, false for "fiscal" and for any other key, whose content is
    /// shown through EmbeddedView instead.
    /// </summary>
    public bool ShowDashboardPages =>
        _restPage is "salon" or "adisyon" or "inbox" or "kitchen" or "menu" or "settings";
    public FiscalDevicesViewModel FiscalDevicesVm { get; }

    /// <summary>
    /// Holds a view object for pages that have no dashboard panel. Every page switch and logout set
    /// it back to null.
    /// </summary>
    public object? EmbeddedView
    {
        get => _embeddedView;
        set => SetField(ref _embeddedView, value);
    }

    /// <summary>
    /// Switches the visible page and starts that page's data load without awaiting it, so the
    /// switch shows at once.
    /// </summary>
    private void SelectRestPage(string page)
    {
        // "apps" is not a page: it only toggles the apps expander and leaves the current page as
        // it is.
        if (page == "apps")
        {
            _appsExpanded = !_appsExpanded;
            OnPropertyChanged(nameof(IsAppsExpanded));
            return;
        }

        // Selecting the page that is already shown does nothing, so no reload is started again.
        if (_restPage == page)
            return;

        _restPage = page;
        EmbeddedView = null;
        NotifyPageChanged();

        // Only the menu, settings and inbox pages load on entry; the other pages show data kept
        // current by RefreshAsync.
        if (page == "menu")
            MenuVm.LoadAsync();
        if (page == "settings")
            SettingsVm.RefreshMobileInfo();
        if (page == "inbox")
            _ = LoadPlatformOrdersAsync();
    }

    /// <summary>
    /// Every page flag is raised together because each one depends on the same _restPage value.
    /// </summary>
    private void NotifyPageChanged()
    {
        OnPropertyChanged(nameof(IsSalonActive));
        OnPropertyChanged(nameof(IsSessionActive));
        OnPropertyChanged(nameof(IsInboxActive));
        OnPropertyChanged(nameof(IsKitchenActive));
        OnPropertyChanged(nameof(IsMenuActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsFiscalActive));
        OnPropertyChanged(nameof(ShowDashboardPages));
    }

    /// <summary>
    /// Sets the page directly instead of going through SelectRestPage, so calling it again while
    /// already on "fiscal" still builds a fresh view and reloads the devices.
    /// </summary>
    public void ShowFiscalDevicesPage()
    {
        _restPage = "fiscal";
        EmbeddedView = new Shared.Views.FiscalDevicesView { DataContext = FiscalDevicesVm };
        NotifyPageChanged();
        FiscalDevicesVm.LoadAsync();
    }

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        set
        {
            // ShowLogin is derived, so it has to be raised by hand. Every command guard reads
            // IsLoggedIn, so they are asked to re-query too.
            if (SetField(ref _isLoggedIn, value))
            {
                OnPropertyChanged(nameof(ShowLogin));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool ShowLogin => !IsLoggedIn;

    public bool Busy
    {
        get => _busy;
        set
        {
            // Every API command guard includes !Busy, so a change here re-enables or disables them
            // all.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string UserLabel
    {
        get => _userLabel;
        set => SetField(ref _userLabel, value);
    }

    public RestaurantTableDto? SelectedTable
    {
        get => _selectedTable;
        // If the table has an active session, the instance from Sessions, which carries the loaded
        // lines, is preferred over the table's own copy. A table with no active session leaves
        // SelectedSession unchanged.
        set
        {
            if (SetField(ref _selectedTable, value))
            {
                if (value?.ActiveSession != null)
                    SelectedSession = Sessions.FirstOrDefault(x => x.Id == value.ActiveSession.Id)
                        ?? value.ActiveSession;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public RestaurantTableDto? MoveTargetTable
    {
        get => _moveTargetTable;
        // Mirrors the table id into TargetTableId; clearing the selection gives "", which disables
        // MoveTableCommand.
        set
        {
            if (SetField(ref _moveTargetTable, value))
            {
                TargetTableId = value?.Id ?? "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public RestaurantSessionDto? SelectedSession
    {
        get => _selectedSession;
        set
        {
            // SessionLines is rebuilt from the new session's Lines, and the first line is
            // selected. A null session leaves the list empty and no line selected, and the derived
            // title, summary and merge list are raised.
            if (SetField(ref _selectedSession, value))
            {
                SessionLines.Clear();
                foreach (var line in value?.Lines ?? [])
                    SessionLines.Add(line);
                SelectedSessionLine = SessionLines.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedSessionTitle));
                OnPropertyChanged(nameof(SessionSummary));
                OnPropertyChanged(nameof(MergeCandidates));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public RestaurantSessionDto? MergeTargetSession
    {
        get => _mergeTargetSession;
        set
        {
            // Mirrors the session id into MergeTargetSessionId; null gives "", which disables
            // MergeSessionCommand.
            if (SetField(ref _mergeTargetSession, value))
            {
                MergeTargetSessionId = value?.Id ?? "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Every active session except the current one; when there is no current session, all of them.
    /// </summary>
    public IEnumerable<RestaurantSessionDto> MergeCandidates =>
        Sessions.Where(s => CurrentSession == null || s.Id != CurrentSession.Id);

    public ItemDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Only a non-null pick resets quantity and note. When LoadItemsAsync clears the
            // selection, the values already typed are kept.
            if (SetField(ref _selectedItem, value) && value != null)
            {
                SelectedQuantity = 1;
                SelectedLineNote = "";
            }
        }
    }

    public PlatformOrderInboxDto? SelectedPlatformOrder
    {
        get => _selectedPlatformOrder;
        set
        {
            if (SetField(ref _selectedPlatformOrder, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public CashRegisterDto? SelectedCashRegister
    {
        get => _selectedCashRegister;
        set => SetField(ref _selectedCashRegister, value);
    }

    public RestaurantSessionLineDto? SelectedSessionLine
    {
        get => _selectedSessionLine;
        set
        {
            // The shared note field is loaded from the chosen line. AddItemToSessionAsync reads
            // the same field for the next added item.
            if (SetField(ref _selectedSessionLine, value))
            {
                SelectedLineNote = value?.Note ?? "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string ItemSearch
    {
        get => _itemSearch;
        // Each change starts a server search without awaiting it.
        set
        {
            if (SetField(ref _itemSearch, value))
                _ = LoadItemsAsync();
        }
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // The category box writes null while LoadItemsAsync rebuilds its list; the filter stays.
            if (value != null && SetField(ref _selectedCategory, value))
                _ = LoadItemsAsync();
        }
    }

    public string PlatformSourceFilter
    {
        get => _platformSourceFilter;
        // Filtering is done locally on the loaded orders, so changing the source needs no API
        // call.
        set
        {
            if (SetField(ref _platformSourceFilter, value))
                ApplyPlatformFilter();
        }
    }

    public string TableSearch
    {
        get => _tableSearch;
        set => SetField(ref _tableSearch, value);
    }

    public string TargetTableId
    {
        get => _targetTableId;
        set
        {
            if (SetField(ref _targetTableId, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string MergeTargetSessionId
    {
        get => _mergeTargetSessionId;
        set
        {
            if (SetField(ref _mergeTargetSessionId, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public double SelectedQuantity
    {
        get => _selectedQuantity;
        set => SetField(ref _selectedQuantity, value);
    }

    public string SelectedLineNote
    {
        get => _selectedLineNote;
        set => SetField(ref _selectedLineNote, value);
    }

    /// <summary>
    /// A session without a table shows "Paket" in place of the table name.
    /// </summary>
    public string SelectedSessionTitle => CurrentSession is null
        ? "Bir masa veya adisyon seçin"
        : $"{CurrentSession.Table?.Name ?? "Paket"} | {CurrentSession.Source} | {CurrentSession.Status}";

    /// <summary>
    /// N2 formats the total with two decimals and group separators in the current culture; for
    /// example, 3 lines and a total of 1234.5 give "3 satır, toplam 1,234.50 TL" under an English
    /// culture.
    /// </summary>
    public string SessionSummary => CurrentSession is null
        ? "Aktif adisyon yok."
        : $"{SessionLines.Count} satır, toplam {CurrentSession.GrandTotal:N2} TL";

    /// <summary>
    /// Falls back to the selected table's active session, but only when that session is found in
    /// Sessions. Unlike the SelectedTable setter, it never uses the table's own copy.
    /// </summary>
    private RestaurantSessionDto? CurrentSession =>
        SelectedSession ?? (SelectedTable?.ActiveSession is null
            ? null
            : Sessions.FirstOrDefault(x => x.Id == SelectedTable.ActiveSession.Id));

    /// <summary>
    /// A null query is sent as an empty string.
    /// </summary>
    public async Task<List<ItemDto>> SearchMenuItemsAsync(string q, int take = 200) =>
        await _api.SearchItemsAsync(q ?? "", take);

    public Task ReloadAdisyonItemsAsync() => LoadItemsAsync();

    /// <summary>
    /// Passed to LoginViewModel as its success callback, and also called by the constructor when a
    /// token is already stored.
    /// </summary>
    private void OnLoggedIn()
    {
        var s = SettingsService.Load();
        _api.Configure(s.ApiBaseUrl, s.Token);
        _licenseApi.Configure(s.ApiBaseUrl);
        UserLabel = s.Email ?? "Kullanıcı";
        IsLoggedIn = true;
        _heartbeat.Start();
        // Discarded so that the login callback returns at once; the license check and the data
        // load go on in the background.
        _ = RefreshAfterLoginAsync();
    }

    private async Task RefreshAfterLoginAsync()
    {
        await _licenseState.RefreshAsync();
        // A missing restaurant license only shows a message; the fiscal host start and the data
        // load still run.
        if (!_licenseState.IsEnabled("MOD_RESTAURANT"))
        {
            System.Windows.MessageBox.Show(
                "Restoran modülü için lisans gerekli.",
                "Lisans gerekli",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        // The inbox timer starts only after the first full refresh, so its first tick cannot
        // overlap that load.
        await StartYazarkasaIfNeededAsync();
        await RefreshAsync();
        _inboxTimer.Start();
    }

    private async Task StartYazarkasaIfNeededAsync()
    {
        // Without the fiscal device license, no host is started at all.
        if (!_licenseState.IsEnabled("MOD_FISCAL_DEVICE"))
            return;
        try
        {
            await _yazarkasa.EnsureStartedAsync(_api);
        }
        catch (Exception ex)
        {
            // A host start failure is shown in Status and does not stop the rest of the login
            // sequence.
            Status = "Yazarkasa host: " + ex.Message;
        }
    }

    /// <summary>
    /// Reloads all lists one after another. Tables come before sessions, and MatchSelectedSession
    /// runs last because it needs both. A failing load stops the remaining ones, leaves their lists
    /// as they were, and shows the message in Status.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!IsLoggedIn) return;
        Busy = true;
        Status = "Restoran verileri yükleniyor...";
        try
        {
            await LoadCashRegistersAsync();
            await LoadTablesAsync();
            await LoadSessionsAsync();
            await LoadItemsAsync();
            await LoadPlatformOrdersAsync();
            await LoadKitchenQueueAsync();
            MatchSelectedSession();
            Status = "Restoran ekranı güncel.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            // Commands set Busy before calling this, so Busy is already false when they resume;
            // their own finally just sets it again.
            Busy = false;
        }
    }

    private async Task LoadCashRegistersAsync()
    {
        var rows = await _api.GetCashRegistersAsync(active: true);
        // Read before the list is cleared: a list control bound to it clears the selection with it.
        var selectedId = SelectedCashRegister?.Id;
        CashRegisters.Clear();
        foreach (var row in rows)
            CashRegisters.Add(row);
        // Falls back to the first register if the old one is gone. With no active registers the
        // selection becomes null, and closes and retries then send no register id.
        if (selectedId != null)
            SelectedCashRegister = CashRegisters.FirstOrDefault(x => x.Id == selectedId)
                ?? CashRegisters.FirstOrDefault();
        else
            SelectedCashRegister = CashRegisters.FirstOrDefault();
    }

    /// <summary>
    /// Setting SelectedTable here runs its setter while Sessions still holds the previous load.
    /// That choice is replaced after LoadSessionsAsync and MatchSelectedSession run.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        var tables = await _api.GetRestaurantTablesAsync();
        var selectedId = SelectedTable?.Id;
        var moveTargetId = MoveTargetTable?.Id;
        Tables.Clear();
        foreach (var table in tables)
            Tables.Add(table);
        // The previously selected table is kept if it still exists; otherwise the first table is
        // selected, or none when the list is empty.
        if (selectedId != null)
            SelectedTable = Tables.FirstOrDefault(x => x.Id == selectedId) ?? Tables.FirstOrDefault();
        else
            SelectedTable = Tables.FirstOrDefault();
        // The move target is not defaulted: if that table is gone it becomes null, which clears
        // TargetTableId.
        if (moveTargetId != null)
            MoveTargetTable = Tables.FirstOrDefault(x => x.Id == moveTargetId);
    }

    private async Task LoadSessionsAsync()
    {
        // Only sessions with status "ACTIVE" are loaded, so a closed session drops out of every
        // list.
        var sessions = await _api.GetRestaurantSessionsAsync("ACTIVE");
        var selectedId = SelectedSession?.Id;
        Sessions.Clear();
        foreach (var session in sessions)
            Sessions.Add(session);
        // The same id is selected again if still active; otherwise the selection becomes null, and
        // the setter empties SessionLines.
        SelectedSession = Sessions.FirstOrDefault(x => x.Id == selectedId);
        // Raised here as well because the list changed even when the selection stayed the same.
        OnPropertyChanged(nameof(MergeCandidates));
    }

    /// <summary>
    /// Asks the server for at most 60 items matching ItemSearch and filters them by category here.
    /// A category therefore shows only the items of that kind that fall within those 60 results.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        if (!IsLoggedIn) return;
        var rows = await _api.SearchItemsAsync(ItemSearch, 60);
        var selectedItemId = SelectedItem?.Id;
        Items.Clear();
        foreach (var item in rows.Where(x => SelectedCategory == "Tumu"
                                             || string.Equals(x.CategoryName, SelectedCategory,
                                                 StringComparison.OrdinalIgnoreCase)))
            Items.Add(item);
        // If the old item is filtered out, the selection becomes null, and the setter keeps the
        // quantity and note.
        if (selectedItemId != null)
            SelectedItem = Items.FirstOrDefault(x => x.Id == selectedItemId);
        // Categories are taken from all the returned rows, not the filtered ones, so choosing a
        // category does not shrink the category list to that one entry.
        var cats = rows.Select(x => x.CategoryName).Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct().OrderBy(x => x).ToList();
        Categories.Clear();
        Categories.Add("Tumu");
        foreach (var c in cats)
            Categories.Add(c!);
        // Raised after the rebuild so the category box shows the kept filter again after its null
        // write.
        OnPropertyChanged(nameof(SelectedCategory));
    }

    private async Task LoadPlatformOrdersAsync()
    {
        var rows = await _api.GetRestaurantPlatformOrdersAsync();
        var selectedId = SelectedPlatformOrder?.Id;
        PlatformOrders.Clear();
        foreach (var row in rows)
            PlatformOrders.Add(row);
        ApplyPlatformFilter();
        // The old order is looked up in the filtered list first and then in the full list, so an
        // order hidden by the filter stays selected.
        if (selectedId != null)
            SelectedPlatformOrder = FilteredPlatformOrders.FirstOrDefault(x => x.Id == selectedId)
                ?? PlatformOrders.FirstOrDefault(x => x.Id == selectedId);
    }

    private void ApplyPlatformFilter()
    {
        FilteredPlatformOrders.Clear();
        // Source names are matched without regard to case.
        foreach (var row in PlatformOrders.Where(x =>
                     PlatformSourceFilter == "Tumu"
                     || string.Equals(x.Source, PlatformSourceFilter, StringComparison.OrdinalIgnoreCase)))
            FilteredPlatformOrders.Add(row);
    }

    private async Task LoadKitchenQueueAsync()
    {
        var rows = await _api.GetKitchenQueueAsync();
        KitchenQueue.Clear();
        foreach (var row in rows)
            KitchenQueue.Add(row);
    }

    /// <summary>
    /// LoadSessionsAsync has already left SelectedSession either on a still-active session or null.
    /// This picks a fallback for the null case: the selected table's active session if it is in
    /// Sessions, otherwise the first active session. For example, after a table's session is
    /// closed, the table's ActiveSession is null, so the first remaining session is chosen.
    /// </summary>
    private void MatchSelectedSession()
    {
        if (SelectedSession != null)
        {
            SelectedSession = Sessions.FirstOrDefault(x => x.Id == SelectedSession.Id)
                ?? Sessions.FirstOrDefault();
            return;
        }

        if (SelectedTable?.ActiveSession != null)
        {
            SelectedSession = Sessions.FirstOrDefault(x => x.Id == SelectedTable.ActiveSession.Id);
            return;
        }

        SelectedSession = Sessions.FirstOrDefault();
    }

    private async Task OpenTableSessionAsync()
    {
        if (SelectedTable is null) return;
        // A table with an open session is not opened twice: its session is selected, and the view
        // moves to the "adisyon" page without an API call.
        if (SelectedTable.ActiveSession != null)
        {
            SelectedSession = Sessions.FirstOrDefault(x => x.Id == SelectedTable.ActiveSession.Id)
                ?? SelectedTable.ActiveSession;
            Status = SelectedTable.Name + " için açık adisyon seçildi.";
            SelectRestPage("adisyon");
            return;
        }

        Busy = true;
        try
        {
            // The guest count is the table's seat count, at least 1; a table with 0 seats opens
            // with 1 guest.
            await _api.OpenRestaurantSessionAsync(new OpenRestaurantSessionRequest
            {
                TableId = SelectedTable.Id,
                GuestCount = Math.Max(1, SelectedTable.Seats),
                Notes = SelectedTable.Name + " adisyonu"
            });
            // The refresh runs before the page switch, so the "adisyon" page opens on the reloaded
            // data.
            await RefreshAsync();
            SelectRestPage("adisyon");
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

    private async Task AddItemToSessionAsync()
    {
        if (SelectedItem is null || CurrentSession is null) return;
        Busy = true;
        try
        {
            // The quantity has a floor of 0.001, so a typed 0 or a negative value becomes 0.001.
            // The unit price is the item's DisplayPrice, and a blank note is sent as null; any
            // other note is trimmed.
            await _api.AddRestaurantSessionLineAsync(CurrentSession.Id, new RestaurantSessionLineRequest
            {
                ItemId = SelectedItem.Id,
                Quantity = Math.Max(0.001, SelectedQuantity),
                UnitPrice = SelectedItem.DisplayPrice,
                TaxRate = SelectedItem.VatRate,
                Unit = SelectedItem.Unit,
                Note = string.IsNullOrWhiteSpace(SelectedLineNote) ? null : SelectedLineNote.Trim()
            });
            SelectedQuantity = 1;
            SelectedLineNote = "";
            await RefreshAsync();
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

    private async Task CloseSessionAsync(string paymentMethod)
    {
        if (CurrentSession is null) return;
        Busy = true;
        try
        {
            // The register is optional; with none selected, CashRegisterId is sent as null.
            var doc = await _api.CloseRestaurantSessionAsync(CurrentSession.Id, new CloseRestaurantSessionRequest
            {
                PaymentMethod = paymentMethod,
                CashRegisterId = SelectedCashRegister?.Id
            });
            await RefreshAsync();
            // With a receipt number, the message shows it. Without one, it adds a note that the
            // receipt is pending or missing, unless the document notes contain "mali", checked
            // without regard to case.
            var fiscalHint = string.IsNullOrWhiteSpace(doc.FiscalReceiptNo)
                ? (doc.Notes?.Contains("mali", StringComparison.OrdinalIgnoreCase) == true ? "" : " (mali fiş bekleniyor/yok)")
                : " · fiş " + doc.FiscalReceiptNo;
            Status = $"Adisyon satışa dönüştürüldü{fiscalHint}.";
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
        if (SelectedPlatformOrder is null) return;
        Busy = true;
        try
        {
            await _api.RetryRestaurantPlatformOrderAsync(SelectedPlatformOrder.Id, new RetryPlatformOrderRequest
            {
                Mode = mode,
                CashRegisterId = SelectedCashRegister?.Id
            });
            await RefreshAsync();
            // "SALE" has no case of its own and takes the default message.
            Status = mode switch
            {
                "SESSION" => "Platform siparişi adisyona alındı.",
                "DRAFT" => "Platform siparişi inceleme taslağına alındı.",
                _ => "Platform siparişi otomatik satışa dönüştürüldü."
            };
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

    private async Task ChangeSelectedLineQuantityAsync(double delta)
    {
        if (CurrentSession is null || SelectedSessionLine is null) return;
        Busy = true;
        try
        {
            // The new quantity is the current one plus delta, never below 0; for example, a line
            // at 1 reduced by 1 is sent as quantity 0 rather than being deleted. The line's
            // existing note is sent along.
            await _api.UpdateRestaurantSessionLineAsync(CurrentSession.Id, SelectedSessionLine.Id,
                new UpdateRestaurantSessionLineRequest
                {
                    Quantity = Math.Max(0, SelectedSessionLine.Quantity + delta),
                    Note = SelectedSessionLine.Note
                });
            await RefreshAsync();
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

    private async Task DeleteSelectedLineAsync()
    {
        if (CurrentSession is null || SelectedSessionLine is null) return;
        Busy = true;
        try
        {
            await _api.DeleteRestaurantSessionLineAsync(CurrentSession.Id, SelectedSessionLine.Id);
            await RefreshAsync();
            Status = "Satır iptal edildi.";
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

    /// <summary>
    /// Used by both the send-to-kitchen and the mark-ready commands; the status string goes to the
    /// server as it is and is echoed in the message.
    /// </summary>
    private async Task UpdateSessionStatusAsync(string status)
    {
        if (CurrentSession is null) return;
        Busy = true;
        try
        {
            await _api.UpdateRestaurantSessionStatusAsync(CurrentSession.Id, new RestaurantSessionStatusRequest
            {
                Status = status
            });
            await RefreshAsync();
            Status = "Adisyon durumu " + status + " oldu.";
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

    private async Task MoveTableAsync()
    {
        if (CurrentSession is null || string.IsNullOrWhiteSpace(TargetTableId)) return;
        Busy = true;
        try
        {
            // The current session's id names the session to move, and the target table goes in the
            // body.
            await _api.MoveRestaurantSessionAsync(CurrentSession.Id, new MoveRestaurantSessionRequest
            {
                TableId = TargetTableId
            });
            await RefreshAsync();
            Status = "Adisyon yeni masaya taşındı.";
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

    private async Task MergeSessionAsync()
    {
        if (CurrentSession is null || string.IsNullOrWhiteSpace(MergeTargetSessionId)) return;
        Busy = true;
        try
        {
            // The current session's id is the one in the call, and the chosen other session goes
            // in the body as TargetSessionId.
            await _api.MergeRestaurantSessionsAsync(CurrentSession.Id, new MergeRestaurantSessionRequest
            {
                TargetSessionId = MergeTargetSessionId
            });
            await RefreshAsync();
            Status = "Adisyonlar birleştirildi.";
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

    /// <summary>
    /// Public, and without the IsLoggedIn or Busy checks that the commands have; callers decide
    /// when it runs. It reloads everything afterwards, like the commands do.
    /// </summary>
    public async Task UpdateKitchenStatusAsync(string lineId, string status)
    {
        Busy = true;
        try
        {
            await _api.UpdateKitchenLineStatusAsync(lineId, new KitchenLineStatusRequest { Status = status });
            await RefreshAsync();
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

    /// <summary>
    /// Exceptions are swallowed so that logout, and any other caller, carries on even if a host
    /// fails to stop.
    /// </summary>
    public void StopYazarkasaHosts()
    {
        try
        {
            _yazarkasa.StopAll();
        }
        catch
        {
            /* ignore */
        }
    }

    private void Logout()
    {
        // The timer and heartbeat are stopped first, so no poll or heartbeat starts while the
        // session is being torn down.
        _inboxTimer.Stop();
        _heartbeat.Stop();
        StopYazarkasaHosts();
        // The server logout is not awaited; the local sign-out below goes on whether or not it
        // succeeds.
        _ = _api.LogoutAsync();
        var settings = SettingsService.Load();
        // Removing the stored token keeps the constructor from resuming this session on the next
        // start.
        settings.Token = null;
        SettingsService.Save(settings);
        _api.Configure(settings.ApiBaseUrl, null);
        IsLoggedIn = false;
        UserLabel = "";
        Status = "Oturum kapatıldı.";
        EmbeddedView = null;
        Tables.Clear();
        Sessions.Clear();
        SessionLines.Clear();
        PlatformOrders.Clear();
        FilteredPlatformOrders.Clear();
        KitchenQueue.Clear();
        CashRegisters.Clear();
    }
}
