/*
 * Specializes the shared full-page report view model for the day-end report and prints its KPI
 * block through the report print service.
 */
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed class ReportsViewModel : FullPageReportViewModel
{
    /// <summary>
    /// The base is fixed to the day-end kind. Assigning `PrintHandler` routes the base class's
    /// print action to `PrintDayEnd`.
    /// </summary>
    public ReportsViewModel(ApiClient api) : base(api, FullPageReportKind.DayEnd, true)
    {
        PrintHandler = PrintDayEnd;
    }

    public Task PrepareDashboardAsync() => LoadKindAsync(FullPageReportKind.DayEnd);

    private void PrintDayEnd()
    {
        // With no rows, nothing is printed and the status is left unchanged.
        if (!HasRows)
            return;

        // Only the KPI texts are copied, so the payment, VAT and top-product lists stay empty. The
        // status changes only when the print service returns true.
        if (Services.ReportPrintService.PrintDayEndReport(new DayEndReportModel
        {
            RangeText = RangeText,
            SalesTotalText = SalesTotalText,
            SalesCountText = SalesCountText,
            CashTotalText = CashTotalText,
            CardTotalText = CardTotalText,
            ProfitText = ProfitText
        }))
            Status = "Gün sonu raporu yazdırıldı";
    }
}

/// <summary>Gün sonu yazdırma için KPI bloğu.</summary>
public sealed class DayEndReportModel
{
    /// <summary>
    /// Every text defaults to an empty string and every list to an empty list, so a partly filled
    /// model holds no null values.
    /// </summary>
    public string RangeText { get; set; } = "";
    public string SalesTotalText { get; set; } = "";
    public string SalesCountText { get; set; } = "";
    public string CashTotalText { get; set; } = "";
    public string CardTotalText { get; set; } = "";
    public string ProfitText { get; set; } = "";

    /// <summary>Ödeme tipi × tutar (yazıcı çıktısı).</summary>
    public List<PosReportPaymentRowDto> Payments { get; set; } = [];

    /// <summary>KDV oran × matrah satırları (yazıcı çıktısı, isteğe bağlı).</summary>
    public List<PosReportVatRowDto> VatRows { get; set; } = [];

    /// <summary>En çok satan ürünler (yazıcı çıktısı, isteğe bağlı).</summary>
    public List<PosReportProductRowDto> TopProducts { get; set; } = [];
}
