/*
 * Every page view model is built on one shared ApiClient. The client is configured without a token
 * at construction and with the saved token after login. Navigate looks a key up in the page cache,
 * builds the page through CreatePage on first use, sets the title and CurrentPage, and then runs
 * the page's load action. Logout clears the saved token and the cache, so the next login builds
 * every page again. Both commands can run only while IsLoggedIn is true.
 */
using System.Windows.Input;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>
/// Key is what Navigate and CreatePage switch on; Title is shown in the menu and as the page title.
/// </summary>
public sealed record ErpMenuEntry(string Key, string Title);

/// <summary>
/// The ERP shell: login, then the home hub. The hub tiles and the menu open one page at a time by
/// key; a page is created once and reloaded each time it is opened.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();
    /// <summary>
    /// Maps a page key to its view model and to a closure that reloads that same instance. It is
    /// emptied on logout.
    /// </summary>
    private readonly Dictionary<string, (object Page, Action Load)> _pages = new();
    private object? _currentPage;
    private string _pageTitle = "";
    private bool _isLoggedIn;
    private string _userLabel = "";

    public MainViewModel()
    {
        _api.Configure(SettingsService.Load().ApiBaseUrl, null);
        LoginVm = new LoginViewModel(_api, OnLoggedIn);
        // A null or non-string command parameter goes to "home".
        NavigateCommand = new RelayCommand(p => Navigate(p as string ?? "home"), _ => IsLoggedIn);
        LogoutCommand = new RelayCommand(Logout, () => IsLoggedIn);
        CurrentPage = LoginVm;
    }

    public LoginViewModel LoginVm { get; }
    public ICommand NavigateCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <summary>
    /// The order here is the menu order. Every key needs a matching case in CreatePage; otherwise
    /// Navigate throws ArgumentOutOfRangeException.
    /// </summary>
    public IReadOnlyList<ErpMenuEntry> Menu { get; } =
    [
        new("home", "Ana sayfa"),
        new("parties", "Cariler"),
        new("products", "Ürünler"),
        new("stock", "Stok"),
        new("sales-order", "Satış siparişi"),
        new("sales-dispatch", "Satış irsaliyesi"),
        new("sales-invoice", "Satış faturası"),
        new("purchase-order", "Alış siparişi"),
        new("purchase-dispatch", "Alış irsaliyesi"),
        new("purchase-invoice", "Alış faturası"),
        new("documents", "POS satışları"),
        new("efatura-send", "e-Fatura gönder"),
        new("efatura-inbox", "Gelen e-Faturalar"),
        new("edonusum", "e-Dönüşüm hesabı"),
        new("platforms", "Paket platformları"),
        new("cash-registers", "Kasalar"),
        new("report-sales", "Satış raporu"),
        new("report-invoice", "Fatura raporu"),
        new("report-party", "Cari hareket"),
        new("report-stock", "Stok raporu"),
        new("settings", "Ayarlar")
    ];

    public object? CurrentPage { get => _currentPage; private set => SetField(ref _currentPage, value); }
    public string PageTitle { get => _pageTitle; private set => SetField(ref _pageTitle, value); }
    public bool IsLoggedIn { get => _isLoggedIn; private set => SetField(ref _isLoggedIn, value); }
    public string UserLabel { get => _userLabel; private set => SetField(ref _userLabel, value); }

    public void Navigate(string key)
    {
        // An unknown key throws inside CreatePage before the cache, title or page change.
        if (!_pages.TryGetValue(key, out var page))
            _pages[key] = page = CreatePage(key);
        // Uses the menu title, or the raw key when the key has no menu entry.
        PageTitle = Menu.FirstOrDefault(m => m.Key == key)?.Title ?? key;
        CurrentPage = page.Page;
        // Makes bound controls re-check CanExecute after the page change.
        CommandManager.InvalidateRequerySuggested();
        // Runs after the page is shown. Several load actions discard the returned task, so
        // Navigate can return before loading ends.
        page.Load();
    }

    /// <summary>
    /// The settings page gets a callback that opens the e-Dönüşüm page through Navigate. The six
    /// trade pages differ only in document kind and in the sales/purchase flag.
    /// </summary>
    private (object Page, Action Load) CreatePage(string key) => key switch
    {
        "home" => CreateHub(),
        "parties" => Page(new PartiesViewModel(_api), p => p.RefreshCommand.Execute(null)),
        "documents" => Page(new DocumentsViewModel(_api), p => p.RefreshCommand.Execute(null)),
        "stock" => Page(new StockViewModel(_api), p => p.RefreshCommand.Execute(null)),
        "products" => Page(new ProductsViewModel(_api), p => _ = p.LoadAsync()),
        "cash-registers" => Page(new CashRegistersViewModel(_api), p => _ = p.LoadAsync()),
        "efatura-send" => Page(new EFaturaSendViewModel(_api), p => _ = p.LoadAsync()),
        "efatura-inbox" => Page(new EFaturaInboxViewModel(_api), p => _ = p.LoadAsync()),
        "edonusum" => Page(new EdonusumViewModel(_api), p => _ = p.LoadAsync()),
        "platforms" => Page(new PlatformsViewModel(_api), p => _ = p.LoadAsync()),
        "settings" => Page(new SettingsViewModel(_api) { OpenEdonusum = () => Navigate("edonusum") }, p => p.RefreshCommand.Execute(null)),
        "sales-order" => Trade(TradeDocKind.Order, false),
        "sales-dispatch" => Trade(TradeDocKind.Dispatch, false),
        "sales-invoice" => Trade(TradeDocKind.Invoice, false),
        "purchase-order" => Trade(TradeDocKind.Order, true),
        "purchase-dispatch" => Trade(TradeDocKind.Dispatch, true),
        "purchase-invoice" => Trade(TradeDocKind.Invoice, true),
        "report-sales" => Report(FullPageReportKind.Sales),
        "report-invoice" => Report(FullPageReportKind.Invoice),
        "report-party" => Report(FullPageReportKind.Party),
        "report-stock" => Report(FullPageReportKind.Stock),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Bilinmeyen sayfa")
    };

    private (object, Action) CreateHub()
    {
        var hub = new ReportsViewModel(_api);
        // Hub tiles call back into Navigate with a page key.
        hub.AttachHomeHub(Navigate);
        return Page(hub, h => _ = h.InitializeAsync());
    }

    private (object, Action) Trade(TradeDocKind kind, bool isPurchase) =>
        Page(new TradeDocumentViewModel(_api, kind, isPurchase), t => _ = t.LoadAsync());

    private (object, Action) Report(FullPageReportKind kind) =>
        Page(new FullPageReportViewModel(_api, kind, false), r => r.RefreshCommand.Execute(null));

    /// <summary>
    /// The generic T lets each load lambda call that view model's own members; the returned closure
    /// always reloads the same instance.
    /// </summary>
    private static (object, Action) Page<T>(T page, Action<T> load) where T : class => (page, () => load(page));

    private void OnLoggedIn()
    {
        // The token and email are read from the saved settings, not from LoginViewModel.
        var settings = SettingsService.Load();
        _api.Configure(settings.ApiBaseUrl, settings.Token);
        UserLabel = settings.Email ?? "Kullanıcı";
        // IsLoggedIn is set before Navigate, so the requery inside Navigate sees the commands as
        // enabled.
        IsLoggedIn = true;
        Navigate("home");
    }

    private void Logout()
    {
        // The server logout is not awaited; the local token is cleared whether or not that call
        // succeeds.
        _ = _api.LogoutAsync();
        var settings = SettingsService.Load();
        settings.Token = null;
        SettingsService.Save(settings);
        _api.Configure(settings.ApiBaseUrl, null);
        // Without this, the next login would reuse pages loaded under the previous session.
        _pages.Clear();
        IsLoggedIn = false;
        PageTitle = "";
        CurrentPage = LoginVm;
        CommandManager.InvalidateRequerySuggested();
    }
}
