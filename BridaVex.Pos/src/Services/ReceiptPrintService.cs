/*
 * Lays out a customer receipt as a FlowDocument in a monospaced font, one paragraph per printed
 * line, and sends it to the printer. CustomerReceiptModel carries figures that are already
 * computed; nothing is recalculated here, so totals print exactly as given. Amounts are formatted
 * with the current culture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.Services;

public sealed class CustomerReceiptModel
{
    public string CompanyName { get; init; } = "";
    public string? TaxNumber { get; init; }
    public string Title { get; init; } = "";
    public string? ReceiptNumber { get; init; }
    public string? Cashier { get; init; }
    public string? RegisterName { get; init; }
    public string? PartyTitle { get; init; }
    public List<CartLine> Lines { get; init; } = new();
    public double Subtotal { get; init; }
    public double Discount { get; init; }
    public double Total { get; init; }
    public double CashPaid { get; init; }
    public double CardPaid { get; init; }
    public double Change { get; init; }
    public bool IsReturn { get; init; }
}

public static class ReceiptPrintService
{
    /// <summary>Prints the customer receipt (not the fiscal one) on the default printer, without asking.</summary>
    public static void PrintCustomerReceipt(CustomerReceiptModel m)
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(12),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11
        };

        void Add(string text, bool bold = false) =>
            doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 1, 0, 1), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });

        Add(m.CompanyName, bold: true);
        // The tax number and customer lines are left out when they are blank.
        if (!string.IsNullOrWhiteSpace(m.TaxNumber))
            Add("VKN: " + m.TaxNumber);
        Add($"{m.Title} {m.ReceiptNumber}", bold: true);
        // The time printed comes from the local clock, not from the model.
        Add($"{DateTime.Now:dd.MM.yyyy HH:mm} · {m.RegisterName} · {m.Cashier}");
        if (!string.IsNullOrWhiteSpace(m.PartyTitle))
            Add("Müşteri: " + m.PartyTitle);
        foreach (var l in m.Lines)
            Add($"{l.DisplayName}\n  {l.Quantity:0.###} x {l.UnitPrice:N2}{(l.DiscountPercent > 0 ? $" -%{l.DiscountPercent:0.##}" : "")} = {l.LineTotal:N2}");
        Add($"Ara toplam: {m.Subtotal:N2}");
        if (m.Discount > 0)
            Add($"İndirim: -{m.Discount:N2}");
        Add($"{(m.IsReturn ? "İADE TOPLAMI" : "TOPLAM")}: {m.Total:N2}", bold: true);
        Add($"Nakit: {m.CashPaid:N2} · Kart: {m.CardPaid:N2} · Para üstü: {m.Change:N2}");
        // The receipt title is used as the print job name.
        new PrintDialog().PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, m.Title);
    }
}
