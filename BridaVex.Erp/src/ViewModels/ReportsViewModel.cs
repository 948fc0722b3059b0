/*
 * Drives a reports dashboard. It loads today's and this week's POS sales and the stock balances
 * from the API in parallel, then turns them into display strings. It also exposes two tile lists
 * whose commands navigate by a key string. The navigation command starts as a disabled
 * placeholder, and AttachHomeHub swaps in a working one and rebuilds both tile lists. Busy is
 * raised around each load so the commands can disable themselves.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

public sealed class ReportsViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private bool _busy;
    private string _status = "";
    /// <summary>
    /// Items whose quantity is at or below this value count as low stock; with 5, an item holding
    /// exactly 5 is counted.
    /// </summary>
    private int _lowStockThreshold = 5;

    private string _cashTotalText = "0,00 ₺";
    private string _cardTotalText = "0,00 ₺";
    private string _todayTotalText = "0,00 ₺";
    private string _todayCountText = "0";
    private string _weekTotalText = "0,00 ₺";
    private string _weekCountText = "0";
    private string _lowStockCountText = "0";

    public ObservableCollection<HomeHubTile> HubTiles { get; } = new();
    public ObservableCollection<ReportCatalogTile> ReportCatalog { get; } = new();

    public ReportsViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        // This placeholder can never execute, so any tile built with it stays disabled until
        // AttachHomeHub replaces it.
        HubNavigateCommand = new RelayCommand(_ => { }, _ => false);
        SeedReportCatalog();
    }

    public void AttachHomeHub(Action<string> navigate)
    {
        // A null parameter falls back to the "products" key.
        HubNavigateCommand = new RelayCommand(p => navigate(p?.ToString() ?? "products"), _ => !Busy);
        HubTiles.Clear();
        HubTiles.Add(new HomeHubTile("Ürünler", "Stok kartları", "products", HubNavigateCommand));
        HubTiles.Add(new HomeHubTile("Cariler", "Müşteri / tedarikçi", "parties", HubNavigateCommand));
        HubTiles.Add(new HomeHubTile("Satış faturası", "Yeni fatura", "sales-invoice", HubNavigateCommand));
        HubTiles.Add(new HomeHubTile("POS satışları", "Fiş ve e-Belge", "documents", HubNavigateCommand));
        HubTiles.Add(new HomeHubTile("Kasalar", "Kasa tanımları", "cash-registers", HubNavigateCommand));
        HubTiles.Add(new HomeHubTile("Ayarlar", "Sistem", "settings", HubNavigateCommand));
        // The setter is private and does not notify, so the change is raised by hand for bindings
        // already holding the old command.
        OnPropertyChanged(nameof(HubNavigateCommand));
        // The catalog is reseeded because SeedReportCatalog reads HubNavigateCommand when it runs,
        // and the constructor's tiles still hold the placeholder.
        SeedReportCatalog();
    }

    public ICommand HubNavigateCommand { get; private set; }

    public ICommand RefreshCommand { get; }

    public string Status { get => _status; set => SetField(ref _status, value); }

    public string CashTotalText { get => _cashTotalText; private set => SetField(ref _cashTotalText, value); }
    public string CardTotalText { get => _cardTotalText; private set => SetField(ref _cardTotalText, value); }
    public string TodayTotalText { get => _todayTotalText; private set => SetField(ref _todayTotalText, value); }
    public string TodayCountText { get => _todayCountText; private set => SetField(ref _todayCountText, value); }
    public string WeekTotalText { get => _weekTotalText; private set => SetField(ref _weekTotalText, value); }
    public string WeekCountText { get => _weekCountText; private set => SetField(ref _weekCountText, value); }
    public string LowStockCountText { get => _lowStockCountText; private set => SetField(ref _lowStockCountText, value); }

    public bool Busy
    {
        get => _busy;
        set
        {
            // CommandManager is only told when the value actually changes; it then re-queries
            // CanExecute, so both commands grey out during a load.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public async Task InitializeAsync() => await LoadAsync();

    private void SeedReportCatalog()
    {
        ReportCatalog.Clear();
        // Each tile keeps this exact instance, so replacing the property later has no effect on
        // them until the catalog is seeded again.
        var cmd = HubNavigateCommand;
        ReportCatalog.Add(new ReportCatalogTile("Satış raporu", "Ciro, fiş ve tahsilat — net gün sonu", "report-sales", cmd));
        ReportCatalog.Add(new ReportCatalogTile("Fatura raporu", "Satış ve alış belgelerinin neti", "report-invoice", cmd));
        ReportCatalog.Add(new ReportCatalogTile("Cari hareket", "Kim borçlu, kim alacaklı", "report-party", cmd));
        ReportCatalog.Add(new ReportCatalogTile("Stok raporu", "Toplam miktar ve düşük stok", "report-stock", cmd));
    }

    private async Task LoadAsync()
    {
        Busy = true;
        Status = "Özet yükleniyor…";
        try
        {
            var today = DateTime.Today;
            // This is the last second of today: midnight of the next day minus one second.
            var todayEnd = today.AddDays(1).AddSeconds(-1);
            var weekStart = WeekStart(DateTime.Today);

            // All three requests are started before any await, so they run at the same time.
            var todayTask = _api.GetPosReportRangeAsync(today, todayEnd);
            var weekTask = _api.GetPosReportRangeAsync(weekStart, todayEnd);
            var stockTask = _api.GetStockBalancesAsync(500);

            // If any request fails, this throws before a single display field is assigned, so the
            // old figures stay on screen.
            await Task.WhenAll(todayTask, weekTask, stockTask);

            var todayReport = await todayTask;
            var weekReport = await weekTask;
            var stock = await stockTask;

            var cashToday = todayReport.PaymentBreakdown
                .Where(p => string.Equals(p.Method, "CASH", StringComparison.OrdinalIgnoreCase))
                .Sum(p => p.Amount);
            // Meal-card payments are added into the card total; any other method appears in
            // neither the cash nor the card figure.
            var cardToday = todayReport.PaymentBreakdown
                .Where(p => string.Equals(p.Method, "CARD", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(p.Method, "MEAL_CARD", StringComparison.OrdinalIgnoreCase))
                .Sum(p => p.Amount);

            // N2 formats with the current culture, so the separators can differ from the "0,00"
            // defaults.
            TodayTotalText = $"{todayReport.SalesTotal:N2} ₺";
            TodayCountText = todayReport.SalesCount.ToString();
            WeekTotalText = $"{weekReport.SalesTotal:N2} ₺";
            WeekCountText = weekReport.SalesCount.ToString();
            CashTotalText = $"{cashToday:N2} ₺";
            CardTotalText = $"{cardToday:N2} ₺";
            LowStockCountText = stock.Count(s => s.Quantity <= _lowStockThreshold).ToString();

            Status = $"Güncellendi · {DateTime.Now:HH:mm:ss} · bugün {todayReport.SalesCount} fiş";
        }
        catch (Exception ex)
        {
            // On failure, only the status shows the error text.
            Status = ex.Message;
        }
        finally
        {
            // Busy is cleared on success and on failure alike, so Refresh always becomes available
            // again.
            Busy = false;
        }
    }

    private static DateTime WeekStart(DateTime day)
    {
        // Adding 7 keeps the result non-negative. For example, Sunday gives (0 - 1 + 7) % 7 = 6,
        // which steps back 6 days to Monday, and Monday gives 0.
        var diff = ((int)day.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return day.Date.AddDays(-diff);
    }
}

/// <summary>
/// An immutable tile for the reports catalog; every instance built by the view model shares the
/// same navigation command.
/// </summary>
public sealed class ReportCatalogTile
{
    public ReportCatalogTile(string title, string subtitle, string sectionKey, ICommand command)
    {
        Title = title;
        Subtitle = subtitle;
        SectionKey = sectionKey;
        Command = command;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string SectionKey { get; }
    public ICommand Command { get; }
}

/// <summary>
/// An immutable tile for the home hub; ModuleKey holds the same key string that the hub command
/// navigates by.
/// </summary>
public sealed class HomeHubTile
{
    public HomeHubTile(string title, string subtitle, string moduleKey, ICommand command)
    {
        Title = title;
        Subtitle = subtitle;
        ModuleKey = moduleKey;
        Command = command;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string ModuleKey { get; }
    public ICommand Command { get; }
}
