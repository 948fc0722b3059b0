/*
 * Moves parties between Excel workbooks and the API, and writes a PLU sheet of weighed items for a
 * CAS CL scale. The dialog-driven methods ask for a path and then hand off to the file-based
 * methods. Every sheet is written through SaveSheet, which puts a header in row 1 and data from
 * row 2.
 */
using System.IO;
using System.Windows;
using BridaVex.Shared.Models;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace BridaVex.Shared.Services;

/// <summary>Excel import and export of parties, and the CAS CL scale PLU list.</summary>
public sealed class ImportExportService(ApiClient api)
{
    /// <summary>
    /// Column order of both the party export and the template; the import reads cells 1 to 6 in
    /// this same order.
    /// </summary>
    private static readonly string[] PartyColumns = ["Kod", "Ünvan", "Vergi no", "Telefon", "E-posta", "Adres"];

    /// <summary>Null when the file dialog is cancelled.</summary>
    public async Task<ImportResult?> ImportPartiesAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", Title = "Cari listesi seçin" };
        return dialog.ShowDialog() == true ? await ImportPartiesFromFileAsync(dialog.FileName) : null;
    }

    /// <summary>Rows whose code matches a stored party update it; the others are created.</summary>
    public async Task<ImportResult> ImportPartiesFromFileAsync(string path)
    {
        // All stored parties are loaded once up front so that codes can be matched without a
        // request per row.
        var existing = await api.GetPartiesAsync("");
        var result = new ImportResult();
        using var book = new XLWorkbook(path);
        // The first used row is taken as the header and skipped. Blank rows are not returned by
        // RowsUsed.
        foreach (var row in book.Worksheet(1).RowsUsed().Skip(1))
        {
            var party = new PartyDto
            {
                Code = row.Cell(1).GetString().Trim(),
                Title = row.Cell(2).GetString().Trim(),
                TaxNumber = NullIfEmpty(row.Cell(3).GetString()),
                Phone = NullIfEmpty(row.Cell(4).GetString()),
                Email = NullIfEmpty(row.Cell(5).GetString()),
                Address = NullIfEmpty(row.Cell(6).GetString())
            };
            // Only a missing title skips a row; an empty code still creates a party.
            if (party.Title.Length == 0)
            {
                result.Skipped++;
                continue;
            }

            // Codes match case-insensitively, and a blank code never matches, so such rows are
            // always created as new parties.
            var match = party.Code.Length == 0
                ? null
                : existing.FirstOrDefault(p => string.Equals(p.Code, party.Code, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                await api.UpdatePartyAsync(match.Id, party);
                result.Updated++;
            }
            else
            {
                // The created party joins the lookup list, so a later row with the same code
                // updates it. For example, two "C0001" rows give 1 new and 1 updated.
                existing.Add(await api.CreatePartyAsync(party));
                result.Imported++;
            }
        }

        // Message is set only when rows were skipped; otherwise ShowImportResult builds the
        // summary from the counts.
        if (result.Skipped > 0)
            result.Message = $"{result.Imported} yeni, {result.Updated} güncellendi, {result.Skipped} satır atlandı (ünvan boş)";
        return result;
    }

    public static void ShowImportResult(ImportResult result, string title) =>
        MessageBox.Show(result.Message ?? $"{result.Imported} yeni kayıt, {result.Updated} güncelleme.", title,
            MessageBoxButton.OK, MessageBoxImage.Information);

    public async Task<string?> ExportPartiesAsync()
    {
        var path = AskSavePath("cariler.xlsx");
        if (path != null)
            await ExportPartiesToFileAsync(path);
        return path;
    }

    public async Task ExportPartiesToFileAsync(string path)
    {
        var parties = await api.GetPartiesAsync("");
        SaveSheet(path, "Cariler", PartyColumns,
            parties.Select(p => new object?[] { p.Code, p.Title, p.TaxNumber, p.Phone, p.Email, p.Address }));
    }

    public Task<string?> DownloadPartyTemplateAsync()
    {
        var path = AskSavePath("cari-sablonu.xlsx");
        if (path != null)
            SaveSheet(path, "Cariler", PartyColumns,
                [["C0001", "Örnek Ticaret Ltd.", "1234567890", "05321234567", "info@ornek.com", "İstanbul"]]);
        return Task.FromResult(path);
    }

    /// <summary>Weighed items as PLU rows for the CAS CL scale's own import tool.</summary>
    public async Task<string?> ExportCasClPluAsync()
    {
        var path = AskSavePath("cas-cl-plu.xlsx");
        if (path == null)
            return null;
        // At most 1000 items are searched, and only those sold by weight are kept.
        var items = (await api.SearchItemsAsync("", 1000)).Where(i => i.SellByWeight).ToList();
        // PLU numbers run 1, 2, 3… in list order. The price and barcode come from the first
        // variant, and the price falls back to DisplayPrice when there is no variant.
        SaveSheet(path, "PLU", ["PLU No", "Ürün kodu", "Ürün adı", "Birim fiyat", "Barkod"],
            items.Select((i, n) => new object?[]
            {
                n + 1, i.Code, i.Name, i.Variants.FirstOrDefault()?.SalePrice ?? i.DisplayPrice, i.Variants.FirstOrDefault()?.Barcode
            }));
        return path;
    }

    private static string? AskSavePath(string fileName)
    {
        var dialog = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = fileName };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static void SaveSheet(string path, string sheetName, string[] header, IEnumerable<object?[]> rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add(sheetName);
        for (var c = 0; c < header.Length; c++)
            sheet.Cell(1, c + 1).Value = header[c];
        var r = 2;
        foreach (var row in rows)
        {
            for (var c = 0; c < row.Length; c++)
                sheet.Cell(r, c + 1).Value = XLCellValue.FromObject(row[c]);
            r++;
        }

        // Column widths are fitted after all rows are written, so the longest value sets each
        // width.
        sheet.Columns().AdjustToContents();
        book.SaveAs(path);
    }

    /// <summary>
    /// Trims surrounding whitespace and maps a blank cell to null, so optional fields are not
    /// stored as empty strings.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
