/*
 * Shows a print dialog and, only if the user confirms it, builds a flow document of "label: value"
 * paragraphs from a day-end report model, sends it to the chosen printer and reports whether
 * printing was started.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BridaVex.Pos.ViewModels;

namespace BridaVex.Pos.Services;

public static class ReportPrintService
{
    /// <summary>Prints the day-end KPI block (and any payment, VAT and product rows) on a chosen printer.</summary>
    public static bool PrintDayEndReport(DayEndReportModel model)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return false;

        // A positive-infinity column width stops the flow document from splitting its text into
        // several columns across the page.
        var doc = new FlowDocument { PagePadding = new Thickness(24), ColumnWidth = double.PositiveInfinity, FontSize = 12 };
        doc.Blocks.Add(new Paragraph(new Bold(new Run("GÜN SONU RAPORU"))) { FontSize = 16 });
        // The six fixed summary pairs come first, then one pair per payment, per VAT rate (base /
        // tax) and per top product, so a single loop prints every row.
        foreach (var (label, value) in new[]
                 {
                     ("Tarih", model.RangeText), ("Satış toplamı", model.SalesTotalText), ("Fiş sayısı", model.SalesCountText),
                     ("Nakit", model.CashTotalText), ("Kart", model.CardTotalText), ("Kâr", model.ProfitText)
                 }
                     .Concat(model.Payments.Select(p => (p.Method, $"{p.Amount:N2}")))
                     .Concat(model.VatRows.Select(v => ($"KDV %{v.Rate:0.##}", $"{v.Base:N2} / {v.Tax:N2}")))
                     .Concat(model.TopProducts.Select(p => (p.Name, $"{p.Quantity:0.###} · {p.Total:N2}"))))
            doc.Blocks.Add(new Paragraph(new Run($"{label}: {value}")) { Margin = new Thickness(0, 2, 0, 2) });

        // FlowDocument exposes its paginator only through IDocumentPaginatorSource, hence the
        // cast.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Gün sonu raporu");
        return true;
    }
}
