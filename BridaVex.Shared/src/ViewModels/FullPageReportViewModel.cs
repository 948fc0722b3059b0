/*
 * Drives a report page. LoadKindAsync, run by RefreshCommand, fetches the range's POS summary into
 * the KPI texts, then LoadRowsAsync fills Rows for the chosen kind. Busy blocks both commands
 * while a load runs. Printing is handed to PrintHandler, which the view sets, and is offered once
 * rows exist.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BridaVex.Shared.Converters;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

public enum FullPageReportKind
{
    DayEnd,
    Sales,
    Invoice,
    Party,
    Stock
}

/// <summary>
/// One display row of any report kind; Amount holds money or, for stock, a quantity.
/// </summary>
public sealed class ReportRow
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public double Amount { get; init; }
}

/// <summary>
/// One report page: the sales KPIs of a range and the rows of the chosen kind. With todayOnly the
/// range is always today (POS day end); otherwise From/To.
/// </summary>
public class FullPageReportViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly bool _todayOnly;
    private FullPageReportKind _kind;
    private DateTime _from = DateTime.Today;
    private DateTime _to = DateTime.Today;
    private bool _busy;
    private string _status = "";
    private string _rangeText = "";
    private string _salesTotalText = "";
    private string _salesCountText = "";
    private string _cashTotalText = "";
    private string _cardTotalText = "";
    private string _profitText = "";

    public FullPageReportViewModel(ApiClient api, FullPageReportKind kind, bool todayOnly)
    {
        _api = api;
        _kind = kind;
        _todayOnly = todayOnly;
        RefreshCommand = new RelayCommand(async () => await LoadKindAsync(Kind), () => !Busy);
        PrintCommand = new RelayCommand(() => PrintHandler?.Invoke(), () => PrintHandler != null && HasRows && !Busy);
    }

    public ObservableCollection<ReportRow> Rows { get; } = new();
    public ICommand RefreshCommand { get; }
    public ICommand PrintCommand { get; }
    public Action? PrintHandler { get; set; }
    /// <summary>
    /// Computed from Rows, so it is announced by hand after reloading.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    public bool ShowRange => !_todayOnly;

    public string Title => Kind switch
    {
        FullPageReportKind.DayEnd => "Gün sonu raporu",
        FullPageReportKind.Sales => "Satış raporu",
        FullPageReportKind.Invoice => "Fatura raporu",
        FullPageReportKind.Party => "Cari hareket raporu",
        _ => "Stok raporu"
    };

    public FullPageReportKind Kind { get => _kind; private set => SetField(ref _kind, value); }
    public DateTime From { get => _from; set => SetField(ref _from, value); }
    public DateTime To { get => _to; set => SetField(ref _to, value); }
    public string Status { get => _status; set => SetField(ref _status, value); }
    public string RangeText { get => _rangeText; private set => SetField(ref _rangeText, value); }
    public string SalesTotalText { get => _salesTotalText; private set => SetField(ref _salesTotalText, value); }
    public string SalesCountText { get => _salesCountText; private set => SetField(ref _salesCountText, value); }
    public string CashTotalText { get => _cashTotalText; private set => SetField(ref _cashTotalText, value); }
    public string CardTotalText { get => _cardTotalText; private set => SetField(ref _cardTotalText, value); }
    public string ProfitText { get => _profitText; private set => SetField(ref _profitText, value); }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Makes WPF re-query CanExecute, so the refresh and print buttons enable and disable
            // with Busy.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Kind and Title are set before the call, so the heading changes even if loading fails.
    /// </summary>
    protected async Task LoadKindAsync(FullPageReportKind kind)
    {
        Kind = kind;
        OnPropertyChanged(nameof(Title));
        Busy = true;
        Status = "Rapor yükleniyor…";
        try
        {
            // With todayOnly the From and To properties are ignored.
            var from = (_todayOnly ? DateTime.Today : From.Date);
            // The end is the last second of the To day: From and To on the same day give 00:00:00
            // to 23:59:59 of that day, and RangeText then shows one date.
            var to = (_todayOnly ? DateTime.Today : To.Date).AddDays(1).AddSeconds(-1);
            var report = await _api.GetPosReportRangeAsync(from, to);
            RangeText = from.Date == to.Date ? $"{from:dd.MM.yyyy}" : $"{from:dd.MM.yyyy} – {to:dd.MM.yyyy}";
            SalesTotalText = $"{report.SalesTotal:N2} ₺";
            SalesCountText = report.SalesCount.ToString();
            CashTotalText = $"{report.CashTotal:N2} ₺";
            CardTotalText = $"{report.CardTotal:N2} ₺";
            ProfitText = $"{report.Profit:N2} ₺";

            // Rows are replaced only after the summary call succeeds; a failure leaves the old
            // rows and puts the message in Status, and finally always clears Busy.
            Rows.Clear();
            foreach (var row in await LoadRowsAsync(kind, report, from, to))
                Rows.Add(row);
            OnPropertyChanged(nameof(HasRows));
            Status = HasRows ? $"{Rows.Count} satır" : "Bu aralıkta kayıt yok";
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

    private async Task<IEnumerable<ReportRow>> LoadRowsAsync(FullPageReportKind kind, PosReportDto report, DateTime from, DateTime to)
    {
        switch (kind)
        {
            case FullPageReportKind.Invoice:
            case FullPageReportKind.Party:
                // Each document list is capped at 500 and filtered here by range and status, so
                // documents beyond those returned are not counted.
                var sales = await _api.GetDocumentsAsync("SALES", 500);
                var purchases = await _api.GetDocumentsAsync("PURCHASE", 500);
                var docs = sales.Concat(purchases)
                    .Where(d => d.CreatedAt >= from && d.CreatedAt <= to && d.WorkflowStatus != "CANCELLED")
                    .ToList();
                // Purchases count negative: the sum of the rows is the net of the range.
                double Signed(DocumentDto d, double amount) => d.DocumentType == "PURCHASE" ? -amount : amount;
                // Invoice rows list each document, with purchases negative. Party rows group the
                // documents that have a party and sum the signed remaining totals rounded to 2
                // decimals, largest balance first.
                if (kind == FullPageReportKind.Invoice)
                    return docs.Select(d => new ReportRow
                    {
                        Title = d.DocumentNumber,
                        Detail = $"{(d.DocumentType == "PURCHASE" ? "Alış" : "Satış")} · {d.Party?.Title ?? "Perakende"} · {d.CreatedAt:dd.MM HH:mm}",
                        Amount = Signed(d, d.GrandTotal)
                    });
                // Open balance per party: positive = the party owes us.
                return docs.Where(d => d.Party != null)
                    .GroupBy(d => d.Party!.Id)
                    .Select(g => new ReportRow
                    {
                        Title = g.First().Party!.Title,
                        Detail = $"{g.Count()} belge",
                        Amount = Math.Round(g.Sum(d => Signed(d, d.RemainingTotal)), 2)
                    })
                    .OrderByDescending(r => r.Amount);
            // Takes up to 500 stock balances; quantities of 5 or less get a low-stock note, and a
            // missing item gives an empty title.
            case FullPageReportKind.Stock:
                return (await _api.GetStockBalancesAsync(500)).Select(b => new ReportRow
                {
                    Title = b.Item?.Name ?? "",
                    Detail = $"{b.Item?.Code} {b.ItemVariant?.DisplayLabel}".Trim() + (b.Quantity <= 5 ? " · düşük stok" : ""),
                    Amount = b.Quantity
                });
            // DayEnd and Sales both use the already fetched summary: payment totals, then VAT rows
            // with their base, then top products, in one list.
            default:
                // The converter turns each payment method into its display label for the row
                // title.
                var label = new PaymentMethodConverter();
                return report.PaymentBreakdown
                    .Select(p => new ReportRow { Title = (string)label.Convert(p.Method, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture), Detail = "Tahsilat", Amount = p.Amount })
                    .Concat(report.VatRows.Select(v => new ReportRow { Title = $"KDV %{v.Rate:0.##}", Detail = $"Matrah {v.Base:N2}", Amount = v.Tax }))
                    .Concat(report.TopProducts.Select(p => new ReportRow { Title = p.Name, Detail = $"{p.Quantity:0.###} satıldı", Amount = p.Total }));
        }
    }
}
