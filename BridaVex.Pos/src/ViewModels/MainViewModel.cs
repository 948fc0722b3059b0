/*
 * Drives the POS shell: one API client and one licence client are configured from stored settings,
 * and every page view model is built once around them in the constructor. Each menu command goes
 * through Navigate, which swaps CurrentPage, PageTitle and ShowPageChrome, and most commands then
 * start the page's own load without awaiting it. LoginViewModel's callback leads to
 * AfterLoginAsync, which sets the stored token on the client, starts the heartbeat, shows the
 * menu, refreshes licences and may start the fiscal device host. Logout reverses these steps and
 * returns to the login page. Each return to the menu refreshes the day's sales summary.
 */
using System.Windows.Input;
using BridaVex.LabelDesigner.Views;
using BridaVex.Licensing.Services;
using BridaVex.Licensing.ViewModels;
using BridaVex.Shared.Services;
using BridaVex.Shared.Services.Yazarkasa;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

/// <summary>
/// The POS shell: login, then the main menu, whose cards open one page at a time; Esc or the back
/// button returns to the menu.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Every page view model shares this single client, so each Configure call changes the base URL
    /// and token for all of them at once.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly LicenseApiClient _licenseApi = new();
    /// <summary>
    /// Started in AfterLoginAsync and stopped in Logout.
    /// </summary>
    private readonly SessionHeartbeatService _heartbeat;
    /// <summary>
    /// Started only after login and only when MOD_FISCAL_DEVICE is enabled; StopYazarkasaHosts
    /// stops it.
    /// </summary>
    private readonly YazarkasaHostManager _yazarkasa = new();

    /// <summary>
    /// Null until the first visit to the label page.
    /// </summary>
    private LabelShellView? _labelShell;
    private object? _currentPage;
    private string _pageTitle = "";
    private bool _showPageChrome;
    private bool _isLoggedIn;
    private string? _daySummary;
    private string _status = "";
    private string _userLabel = "";

    public MainViewModel()
    {
        var s = SettingsService.Load();
        // Before login the client has no token; AfterLoginAsync configures it again with the
        // stored one.
        _api.Configure(s.ApiBaseUrl, null);
        _licenseApi.Configure(s.ApiBaseUrl);
        LicenseState = new LicenseStateService(_licenseApi);
        LicensePanelVm = new LicensePanelViewModel(_licenseApi, LicenseState);
        // Page mode shows what the badge's popup leaves out (demo registration).
        LicensePageVm = new LicensePanelViewModel(_licenseApi, LicenseState, alwaysVisible: true);
        _heartbeat = new SessionHeartbeatService(_api);
        LoginVm = new LoginViewModel(_api, OnLoggedIn);
        ReportsVm = new ReportsViewModel(_api);
        FiscalDevicesVm = new FiscalDevicesViewModel(_api);
        PartiesVm = new PartiesManagementViewModel(_api);
        ProductsVm = new ProductsViewModel(_api);
        CashRegistersVm = new CashRegistersViewModel(_api);
        // ShowMenu is the sale page's back action, so leaving the sale page lands on the menu and
        // refreshes the day summary.
        PosVm = new PosViewModel(_api, LicenseState, ShowMenu);

        // Back is enabled only while page chrome is shown; the menu and the sale page navigate
        // with chrome off, so it is disabled there.
        GoBackCommand = new RelayCommand(ShowMenu, () => ShowPageChrome);
        ShowSalesCommand = new RelayCommand(() =>
        {
            Navigate("Satış", PosVm, chrome: false);
            // The page is shown first and its load task is discarded, so the command returns at
            // once and does not observe the load's outcome.
            _ = PosVm.ActivateAsync();
        });
        ShowProductsCommand = new RelayCommand(() =>
        {
            Navigate("Ürün yönetimi", ProductsVm);
            _ = ProductsVm.LoadAsync();
        });
        ShowReportsCommand = new RelayCommand(() =>
        {
            Navigate("Raporlar", ReportsVm);
            _ = ReportsVm.PrepareDashboardAsync();
        });
        ShowPartiesCommand = new RelayCommand(() =>
        {
            Navigate("Cariler", PartiesVm);
            _ = PartiesVm.InitializeAsync();
        });
        // The label designer is created once and kept, so its open design survives going back.
        ShowEtiketCommand = new RelayCommand(() => Navigate("Etiket", _labelShell ??= new LabelShellView(embedded: true)));
        LaunchErpCommand = new RelayCommand(() => AppLauncher.LaunchOrWarn(BridaVexApp.Erp));
        ShowCashRegistersCommand = new RelayCommand(() =>
        {
            Navigate("Kasalar", CashRegistersVm);
            _ = CashRegistersVm.LoadAsync();
        });
        ShowFiscalDevicesCommand = new RelayCommand(() =>
        {
            Navigate("Mali cihazlar", FiscalDevicesVm);
            _ = FiscalDevicesVm.LoadAsync();
        });
        ShowSettingsCommand = new RelayCommand(() =>
            Navigate("Ayarlar", new PosSettingsViewModel(_api, PosVm.ReloadSettings, PosVm.ReloadSettings)));
        LogoutCommand = new RelayCommand(Logout, () => IsLoggedIn);
        ShowLicenseCommand = new RelayCommand(() =>
        {
            Navigate("Lisans", LicensePageVm);
            _ = LicensePageVm.RefreshAsync();
        }, () => IsLoggedIn);

        // The menu reads the commands and LicenseState while it builds its cards.
        MenuVm = new MainMenuViewModel(this);
        // The shell opens on the login page.
        CurrentPage = LoginVm;
    }

    public LoginViewModel LoginVm { get; }
    public MainMenuViewModel MenuVm { get; }
    public ReportsViewModel ReportsVm { get; }
    public FiscalDevicesViewModel FiscalDevicesVm { get; }
    public PartiesManagementViewModel PartiesVm { get; }
    public ProductsViewModel ProductsVm { get; }
    public CashRegistersViewModel CashRegistersVm { get; }
    public PosViewModel PosVm { get; }
    public LicenseStateService LicenseState { get; }
    public LicensePanelViewModel LicensePanelVm { get; }
    public LicensePanelViewModel LicensePageVm { get; }
    public ICommand ShowLicenseCommand { get; }

    public ICommand GoBackCommand { get; }
    public ICommand ShowSalesCommand { get; }
    public ICommand ShowProductsCommand { get; }
    public ICommand ShowReportsCommand { get; }
    public ICommand ShowPartiesCommand { get; }
    public ICommand ShowEtiketCommand { get; }
    public ICommand LaunchErpCommand { get; }
    public ICommand ShowCashRegistersCommand { get; }
    public ICommand ShowFiscalDevicesCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <summary>The view model (or view) of the page shown.</summary>
    public object? CurrentPage { get => _currentPage; private set => SetField(ref _currentPage, value); }
    public string PageTitle { get => _pageTitle; private set => SetField(ref _pageTitle, value); }

    /// <summary>True on pages reached from the menu that return with Esc or the back button.</summary>
    public bool ShowPageChrome { get => _showPageChrome; private set => SetField(ref _showPageChrome, value); }

    public bool IsLoggedIn { get => _isLoggedIn; private set => SetField(ref _isLoggedIn, value); }
    public string Status { get => _status; set => SetField(ref _status, value); }
    public string UserLabel { get => _userLabel; private set => SetField(ref _userLabel, value); }

    public string? DaySummary
    {
        get => _daySummary;
        private set
        {
            // The menu is told only when the text actually changes; setting the same value twice
            // notifies nothing.
            if (SetField(ref _daySummary, value))
                MenuVm.OnDaySummaryChanged();
        }
    }

    /// <summary>
    /// Sets title, page and chrome together, then makes WPF re-evaluate CanExecute so GoBackCommand
    /// follows the new ShowPageChrome at once.
    /// </summary>
    private void Navigate(string title, object? page, bool chrome = true)
    {
        PageTitle = title;
        CurrentPage = page;
        ShowPageChrome = chrome;
        CommandManager.InvalidateRequerySuggested();
    }

    private void ShowMenu()
    {
        Navigate("Ana menü", MenuVm, chrome: false);
        _ = RefreshDaySummaryAsync();
    }

    /// <summary>
    /// Lets the login view model's synchronous callback start the async post-login work; the task
    /// is not awaited.
    /// </summary>
    private void OnLoggedIn() => _ = AfterLoginAsync();

    private async Task AfterLoginAsync()
    {
        // Settings are read again so the token and email stored at this point are used.
        var s = SettingsService.Load();
        _api.Configure(s.ApiBaseUrl, s.Token);
        _licenseApi.Configure(s.ApiBaseUrl);
        UserLabel = s.Email ?? "Kullanıcı";
        // IsLoggedIn must be true before ShowMenu, otherwise RefreshDaySummaryAsync returns early
        // and the menu gets no summary.
        IsLoggedIn = true;
        _heartbeat.Start();
        ShowMenu();

        // The panel's refresh heals and reloads the licence state; the cards show its badges.
        await LicensePanelVm.RefreshAsync();
        MenuVm.RefreshCards();
        // Checked after the licence refresh, so the decision uses the freshly loaded licence
        // state.
        if (LicenseState.IsEnabled("MOD_FISCAL_DEVICE"))
        {
            try
            {
                await _yazarkasa.EnsureStartedAsync(_api);
            }
            catch (Exception ex)
            {
                // A host start failure is only shown as status; the login stays in effect.
                Status = "Yazarkasa host: " + ex.Message;
            }
        }
    }

    /// <summary>The menu shows today's sales from the day-end report.</summary>
    private async Task RefreshDaySummaryAsync()
    {
        // Before login the reports call would run without a token, so nothing is fetched.
        if (!IsLoggedIn)
            return;
        await ReportsVm.PrepareDashboardAsync();
        // With no report rows the summary becomes null instead of showing zeros.
        DaySummary = ReportsVm.HasRows
            ? $"Bugün {ReportsVm.SalesCountText} satış · {ReportsVm.SalesTotalText}"
            : null;
    }

    private void Logout()
    {
        // Order: heartbeat and fiscal hosts stop first, then the server logout is started without
        // awaiting, then the stored token is cleared and the client is configured without it.
        _heartbeat.Stop();
        StopYazarkasaHosts();
        _ = _api.LogoutAsync();
        var settings = SettingsService.Load();
        settings.Token = null;
        SettingsService.Save(settings);
        _api.Configure(settings.ApiBaseUrl, null);
        // Turning IsLoggedIn off disables the logout and licence commands through their CanExecute
        // checks.
        IsLoggedIn = false;
        DaySummary = null;
        Navigate("", LoginVm, chrome: false);
    }

    /// <summary>
    /// Public and also used by Logout; any exception is swallowed, so stopping never throws out of
    /// its caller.
    /// </summary>
    public void StopYazarkasaHosts()
    {
        try
        {
            _yazarkasa.StopAll();
        }
        catch
        {
            /* best-effort at shutdown */
        }
    }
}
