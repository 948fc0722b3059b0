/*
 * Two screen models send e-invoices and list incoming ones through ApiClient, and a third holds
 * one editable invoice line whose total is worked out from typed text. Both screen models gate
 * their commands on Busy through RelayCommand can-execute predicates. Each operation sets Busy,
 * writes progress or the exception message to Status, and reloads its list after a successful
 * server call. Sending needs a selected sales document and a Yes answer to a confirmation box.
 * Pulling the inbox calls the server and then re-filters purchase documents on the client.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BridaVex.Erp.Views;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>
/// Lists up to 100 sales documents and sends the selected one as e-Fatura or e-Arşiv, or leaves the
/// choice to the server.
/// </summary>
public sealed class EFaturaSendViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    public ObservableCollection<DocumentDto> Documents { get; } = new();

    public EFaturaSendViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        // The auto command passes null as forceType, so the server picks the type. The three send
        // commands differ only in that argument and all need a selection.
        SendAutoCommand = new RelayCommand(async () => await SendAsync(null), () => !Busy && Selected != null);
        SendEfaturaCommand = new RelayCommand(async () => await SendAsync("EFATURA"), () => !Busy && Selected != null);
        SendEarsivCommand = new RelayCommand(async () => await SendAsync("EARSIV"), () => !Busy && Selected != null);
    }

    public ICommand RefreshCommand { get; }
    public ICommand SendAutoCommand { get; }
    public ICommand SendEfaturaCommand { get; }
    public ICommand SendEarsivCommand { get; }

    private string _status = "";
    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        // CommandManager re-queries CanExecute on its own only on input events, so a change of
        // Busy must force it or buttons stay in their old state.
        set { if (SetField(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private DocumentDto? _selected;
    public DocumentDto? Selected
    {
        get => _selected;
        // Selected is part of every send command's can-execute, so changing it must also force a
        // re-query.
        set { if (SetField(ref _selected, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            // The list is cleared before the request, so it stays empty if the call throws and
            // only the message in Status remains.
            Documents.Clear();
            foreach (var d in await _api.GetDocumentsAsync("SALES", 100))
                Documents.Add(d);
            Status = $"{Documents.Count} satış belgesi — gönderilecek faturayı seçin";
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

    private async Task SendAsync(string? forceType)
    {
        // The commands already require a selection; this guard keeps a direct call from
        // dereferencing null.
        if (Selected == null)
            return;
        // The label is used only in the confirmation text; null or any unknown value gets the
        // automatic label.
        var label = forceType switch
        {
            "EFATURA" => "e-Fatura",
            "EARSIV" => "e-Arşiv",
            _ => "e-Fatura / e-Arşiv (otomatik)",
        };
        if (MessageBox.Show(
                $"{Selected.DocumentNumber} için {label} gönderilsin mi?\n\nOluşturma işlemi bu ekranda yapılmaz.",
                "e-Fatura gönder",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Busy = true;
        Status = "Gönderiliyor...";
        try
        {
            // Selected is read again after the dialog closes, so the id sent is whatever is
            // selected at this moment.
            var r = await _api.SendEdonusumAsync(Selected.Id, forceType);
            Status = $"{r.EdonusumType} gönderildi · {r.InvoiceId}";
            MessageBox.Show($"{r.EdonusumType} gönderildi.\nNo: {r.InvoiceId}", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            // LoadAsync replaces Status with its count message, so after a send the result stays
            // visible only in the message box above. LoadAsync's finally also clears Busy before
            // this method's finally does.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            MessageBox.Show(ex.Message, "e-Fatura hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }
}

/// <summary>
/// Shows purchase documents that count as incoming e-invoices, and lets the user ask the server to
/// pull new ones.
/// </summary>
public sealed class EFaturaInboxViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    public ObservableCollection<DocumentDto> Inbox { get; } = new();

    public EFaturaInboxViewModel(ApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        PullInboxCommand = new RelayCommand(async () => await PullAsync(), () => !Busy);
    }

    public ICommand RefreshCommand { get; }
    public ICommand PullInboxCommand { get; }

    private string _status = "";
    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        set { if (SetField(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private DocumentDto? _selected;
    public DocumentDto? Selected
    {
        get => _selected;
        // No re-query here, because neither command depends on the selection.
        set => SetField(ref _selected, value);
    }

    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            Inbox.Clear();
            // A document is kept if EdonusumStatus is RECEIVED in any letter case, or if it has a
            // non-blank GibUuid and EdonusumType EFATURA. For example, status "received" with no
            // uuid is kept, while a uuid with type EARSIV and another status is dropped. The
            // filter runs after the 100-document cap, so fewer than 100 rows may show.
            foreach (var d in (await _api.GetDocumentsAsync("PURCHASE", 100)).Where(x =>
                         string.Equals(x.EdonusumStatus, "RECEIVED", StringComparison.OrdinalIgnoreCase)
                         || (!string.IsNullOrWhiteSpace(x.GibUuid)
                             && string.Equals(x.EdonusumType, "EFATURA", StringComparison.OrdinalIgnoreCase))))
                Inbox.Add(d);
            Status = $"{Inbox.Count} gelen e-fatura — «Gelen kutuyu çek» ile Doğan'dan indirin";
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

    private async Task PullAsync()
    {
        Busy = true;
        Status = "Doğan gelen kutusu çekiliyor...";
        try
        {
            var r = await _api.PullEdonusumInboxAsync(true);
            Status = $"Çekilen: {r.Fetched} · Yeni: {r.Created} · Atlanan: {r.Skipped}";
            // The pull counts go into a message box because the reload right after replaces Status
            // with the inbox count.
            MessageBox.Show(Status, "Gelen kutu", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            MessageBox.Show(ex.Message, "Gelen kutu hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }
}

/// <summary>
/// One editable invoice line. Quantity, price and discount are kept as the raw typed text and
/// parsed on each read, so bad input never throws and counts as zero.
/// </summary>
public sealed class InvoiceLineRowVm : ViewModelBase
{
    private string _qtyText = "1";
    private string _priceText = "0";
    private string _discountText = "0";

    public string ItemId { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string VariantLabel { get; init; } = "";
    public string ItemVariantId { get; init; } = "";
    public string Unit { get; init; } = "Adet";
    public int TaxRate { get; init; } = 10;

    public string QtyText
    {
        get => _qtyText;
        // LineTotal is computed, not stored, so each text setter must announce it or the bound
        // total goes stale.
        set { if (SetField(ref _qtyText, value)) OnPropertyChanged(nameof(LineTotal)); }
    }

    public string PriceText
    {
        get => _priceText;
        set { if (SetField(ref _priceText, value)) OnPropertyChanged(nameof(LineTotal)); }
    }

    public string DiscountText
    {
        get => _discountText;
        set { if (SetField(ref _discountText, value)) OnPropertyChanged(nameof(LineTotal)); }
    }

    public double Qty => Parse(QtyText);
    public double Price => Parse(PriceText);
    public double DiscountPercent => Parse(DiscountText);
    /// <summary>
    /// Example: QtyText "2", PriceText "12,50", DiscountText "10" gives 2 × 12.5 × 0.9 = 22.5.
    /// Math.Round uses its default midpoint rule, rounding to even.
    /// </summary>
    public double LineTotal => Math.Round(Qty * Price * (1 - DiscountPercent / 100), 2);

    private static double Parse(string? s)
    {
        // The comma is swapped for a dot before parsing with the invariant culture, so "12,50" and
        // "12.50" both give 12.5. Null or unparsable text yields 0.
        if (!double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return 0;
        return v;
    }
}
