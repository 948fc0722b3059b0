/*
 * Drives one WPF screen for creating and managing trade documents: orders, dispatches or invoices,
 * on the sales or the purchase side, chosen once by the constructor arguments. The user looks up a
 * party and an item, builds line rows whose totals feed a live grand total, and saves through the
 * ApiClient call picked by kind and side; a successful save clears the form and reloads the
 * recent-documents list. Selecting a recent document loads its detail in the background and
 * enables conversion or cancellation, each behind a Yes/No dialog. Every command's CanExecute
 * checks Busy, which each list load, search, save, conversion and cancellation sets for its
 * duration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

public sealed class TradeDocumentViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    /// <summary>
    /// Fixed at construction, _kind and _isPurchase together select the title, the server document
    /// type, the save endpoint and which options the view shows.
    /// </summary>
    private readonly TradeDocKind _kind;
    private readonly bool _isPurchase;
    private bool _busy;
    private PartyDto? _party;
    /// <summary>
    /// Sent with dispatch saves, sales invoice saves, conversions and cancellations; order and
    /// purchase invoice saves do not send it.
    /// </summary>
    private bool _allowNegativeStock;
    private ItemVariantDto? _selectedVariant;
    private ItemDto? _selectedItem;
    private DocumentDto? _selectedDoc;
    private InvoiceLineRowVm? _selectedLine;
    private string _status = "";
    private string _partySearch = "";
    private string _itemSearch = "";
    private string _documentNumber = "";
    private string _notes = "";
    /// <summary>
    /// Sent only with purchase invoices, which matches ShowStockOption.
    /// </summary>
    private bool _updateStock = true;
    /// <summary>
    /// Sent only with sales invoice saves; conversions always send true whatever this holds.
    /// </summary>
    private bool _onAccount = true;

    public ObservableCollection<DocumentDto> RecentDocs { get; } = [];
    public ObservableCollection<InvoiceLineRowVm> Lines { get; } = [];
    public ObservableCollection<ItemVariantDto> AvailableVariants { get; } = [];

    public TradeDocumentViewModel(ApiClient api, TradeDocKind kind, bool isPurchase)
    {
        _api = api;
        _kind = kind;
        _isPurchase = isPurchase;

        // Every CanExecute predicate includes !Busy, so commands are disabled while a call runs.
        // The Busy, SelectedItem, SelectedLine and SelectedDoc setters call
        // CommandManager.InvalidateRequerySuggested so WPF re-asks these predicates.
        RefreshCommand = new RelayCommand(async () => await LoadListAsync(), () => !Busy);
        SearchPartyCommand = new RelayCommand(async () => await SearchPartyAsync(), () => !Busy && !string.IsNullOrWhiteSpace(PartySearch));
        SearchItemCommand = new RelayCommand(async () => await SearchItemAsync(), () => !Busy && !string.IsNullOrWhiteSpace(ItemSearch));
        AddLineCommand = new RelayCommand(AddLine, () => !Busy && SelectedItem != null);
        RemoveLineCommand = new RelayCommand(RemoveLine, () => !Busy && SelectedLine != null);
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => !Busy && Lines.Count > 0);
        ClearFormCommand = new RelayCommand(ClearForm, () => !Busy);
        ConvertToDispatchCommand = new RelayCommand(async () => await ConvertAsync("DISPATCH"), () => !Busy && CanConvertToDispatch);
        ConvertToInvoiceCommand = new RelayCommand(async () => await ConvertAsync("INVOICE"), () => !Busy && CanConvertToInvoice);
        // IsCancellable allows a completed dispatch to be cancelled, while a completed order or
        // invoice cannot be.
        CancelDocCommand = new RelayCommand(async () => await CancelAsync(), () => !Busy && SelectedDoc != null && IsCancellable(SelectedDoc));
    }

    public TradeDocKind Kind => _kind;
    public bool IsPurchase => _isPurchase;
    public bool IsOrder => _kind == TradeDocKind.Order;
    public bool IsDispatch => _kind == TradeDocKind.Dispatch;
    public bool IsInvoice => _kind == TradeDocKind.Invoice;
    /// <summary>
    /// Convert actions exist for orders and dispatches only; an invoice cannot be converted further
    /// here.
    /// </summary>
    public bool ShowConvertActions => IsOrder || IsDispatch;
    public bool ShowInvoiceOptions => IsInvoice;
    public bool ShowStockOption => IsInvoice && _isPurchase;

    /// <summary>
    /// The purchase invoice is the default arm, so the six kind/side pairs each get a distinct
    /// title.
    /// </summary>
    public string PageTitle => _kind switch
    {
        TradeDocKind.Order when !_isPurchase => "Satış siparişi",
        TradeDocKind.Order => "Alış siparişi",
        TradeDocKind.Dispatch when !_isPurchase => "Satış irsaliyesi",
        TradeDocKind.Dispatch => "Alış irsaliyesi",
        TradeDocKind.Invoice when !_isPurchase => "Satış faturası",
        _ => "Alış faturası"
    };

    public string PageSubtitle => _kind switch
    {
        TradeDocKind.Order => "Stok hareketi yok · İrsaliye veya faturaya aktarılabilir",
        TradeDocKind.Dispatch => "Onayda stok hareketi · Faturaya aktarılabilir",
        _ => "Mali belge · e-Belge gönderimi POS satışları veya e-Belge menüsünden"
    };

    public string PartyHint => _isPurchase ? "Tedarikçi kod / ad" : "Müşteri kod / ad";
    public string ListTitle => "Son belgeler";

    /// <summary>
    /// The server-side document type code, used to filter the recent-documents list; (Invoice,
    /// true) and any unmatched kind fall to "PURCHASE".
    /// </summary>
    public string ApiDocType => (_kind, _isPurchase) switch
    {
        (TradeDocKind.Order, false) => "SALES_ORDER",
        (TradeDocKind.Order, true) => "PURCHASE_ORDER",
        (TradeDocKind.Dispatch, false) => "SALES_DISPATCH",
        (TradeDocKind.Dispatch, true) => "PURCHASE_DISPATCH",
        (TradeDocKind.Invoice, false) => "SALES",
        _ => "PURCHASE"
    };

    /// <summary>
    /// Dispatch conversion starts only from an order, while invoice conversion starts from an order
    /// or a dispatch. For example, a selected dispatch with status "PARTIAL" gives
    /// CanConvertToInvoice true and CanConvertToDispatch false.
    /// </summary>
    public bool CanConvertToDispatch => IsOrder && SelectedDoc != null && IsOpenish(SelectedDoc);
    public bool CanConvertToInvoice =>
        (IsOrder || IsDispatch) && SelectedDoc != null && IsOpenish(SelectedDoc);

    public ICommand RefreshCommand { get; }
    public ICommand SearchPartyCommand { get; }
    public ICommand SearchItemCommand { get; }
    public ICommand AddLineCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ClearFormCommand { get; }
    public ICommand ConvertToDispatchCommand { get; }
    public ICommand ConvertToInvoiceCommand { get; }
    public ICommand CancelDocCommand { get; }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            // Re-queries command availability as soon as an operation starts or ends, so buttons
            // bound to the commands disable and re-enable with it.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string PartySearch
    {
        get => _partySearch;
        set => SetField(ref _partySearch, value);
    }

    public PartyDto? Party
    {
        get => _party;
        private set
        {
            // PartyLabel is computed from Party and has no setter of its own, so its change is
            // raised here.
            if (SetField(ref _party, value))
                OnPropertyChanged(nameof(PartyLabel));
        }
    }

    public string PartyLabel => Party != null
        ? $"{Party.Code} — {Party.Title}"
        : "Cari seçilmedi";

    public string ItemSearch
    {
        get => _itemSearch;
        set => SetField(ref _itemSearch, value);
    }

    public ItemDto? SelectedItem
    {
        get => _selectedItem;
        private set
        {
            // The old variants are cleared and SelectedVariant is reset before refilling, so a
            // variant of the previous item never stays selected. The first variant of the new item
            // is then picked automatically. A null item, or one with null Variants, leaves the
            // list empty and the variant null.
            if (!SetField(ref _selectedItem, value)) return;
            AvailableVariants.Clear();
            SelectedVariant = null;
            if (value?.Variants != null)
            {
                foreach (var v in value.Variants)
                    AvailableVariants.Add(v);
                SelectedVariant = AvailableVariants.FirstOrDefault();
            }

            // AddLine's availability depends on SelectedItem, so commands are re-queried.
            CommandManager.InvalidateRequerySuggested();
            OnPropertyChanged(nameof(ItemLabel));
        }
    }

    public string ItemLabel => SelectedItem != null
        ? $"{SelectedItem.Code} — {SelectedItem.Name}"
        : "Ürün seçilmedi";

    public ItemVariantDto? SelectedVariant
    {
        get => _selectedVariant;
        set => SetField(ref _selectedVariant, value);
    }

    public InvoiceLineRowVm? SelectedLine
    {
        get => _selectedLine;
        set
        {
            if (SetField(ref _selectedLine, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public DocumentDto? SelectedDoc
    {
        get => _selectedDoc;
        set
        {
            // CanConvertToDispatch, CanConvertToInvoice and HasSelectedDoc are computed from
            // SelectedDoc, so each is raised here by hand.
            if (SetField(ref _selectedDoc, value))
            {
                OnPropertyChanged(nameof(CanConvertToDispatch));
                OnPropertyChanged(nameof(CanConvertToInvoice));
                OnPropertyChanged(nameof(HasSelectedDoc));
                CommandManager.InvalidateRequerySuggested();
                // The detail load is not awaited and does not set Busy; its errors land in Status.
                // Clearing the selection to null fetches nothing.
                if (value != null)
                    _ = LoadDocDetailAsync(value.Id);
            }
        }
    }

    public bool HasSelectedDoc => SelectedDoc != null;

    public string DocumentNumber
    {
        get => _documentNumber;
        set => SetField(ref _documentNumber, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    public bool UpdateStock
    {
        get => _updateStock;
        set => SetField(ref _updateStock, value);
    }

    public bool OnAccount
    {
        get => _onAccount;
        set => SetField(ref _onAccount, value);
    }

    public bool AllowNegativeStock
    {
        get => _allowNegativeStock;
        set => SetField(ref _allowNegativeStock, value);
    }

    /// <summary>
    /// Recomputed on each read as the rounded sum of the row totals. For example, rows of 33.333
    /// and 66.666 give 99.999, shown as 100. An empty Lines gives 0.
    /// </summary>
    public double GrandTotal => Math.Round(Lines.Sum(l => l.LineTotal), 2);

    /// <summary>
    /// The tr-TR N2 format groups with dots and uses a comma for decimals, so 1234.5 shows as
    /// "1.234,50".
    /// </summary>
    public string GrandTotalText => GrandTotal.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    public async Task LoadAsync() => await LoadListAsync();

    /// <summary>
    /// A null or empty workflow status counts as open, so documents without a status can still be
    /// converted.
    /// </summary>
    private static bool IsOpenish(DocumentDto d) =>
        d.WorkflowStatus is "OPEN" or "PARTIAL" or "DRAFT" or null or "";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (not CANCELLED and not COMPLETED) or (a
    /// dispatch type and not CANCELLED). A COMPLETED "SALES_DISPATCH" passes through the second
    /// part, while a COMPLETED "SALES_ORDER" fails both parts.
    /// </summary>
    private static bool IsCancellable(DocumentDto d) =>
        d.WorkflowStatus is not "CANCELLED" and not "COMPLETED"
        || d.DocumentType.EndsWith("_DISPATCH", StringComparison.Ordinal) && d.WorkflowStatus != "CANCELLED";

    /// <summary>
    /// The list is cleared before the request, so on failure it stays empty and Status holds the
    /// error message. The request passes ApiDocType and 50.
    /// </summary>
    private async Task LoadListAsync()
    {
        Busy = true;
        try
        {
            RecentDocs.Clear();
            var rows = await _api.GetDocumentsAsync(ApiDocType, 50);
            foreach (var d in rows)
                RecentDocs.Add(d);
            Status = $"{RecentDocs.Count} belge";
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
    /// Copies the fetched fields into the object already held by SelectedDoc instead of replacing
    /// it. Null line and payment lists become empty lists.
    /// </summary>
    private async Task LoadDocDetailAsync(string id)
    {
        try
        {
            var full = await _api.GetDocumentAsync(id);
            // The id check drops a response that arrives after the user selected another document
            // or cleared the selection.
            if (full == null || SelectedDoc?.Id != id) return;
            SelectedDoc.Lines = full.Lines ?? [];
            SelectedDoc.Payments = full.Payments ?? [];
            SelectedDoc.WorkflowStatus = full.WorkflowStatus;
            SelectedDoc.PaymentStatus = full.PaymentStatus;
            SelectedDoc.Party = full.Party;
            SelectedDoc.Subtotal = full.Subtotal;
            SelectedDoc.GrandTotal = full.GrandTotal;
            SelectedDoc.Discount = full.Discount;
            SelectedDoc.TaxTotal = full.TaxTotal;
            SelectedDoc.PaidTotal = full.PaidTotal;
            SelectedDoc.RemainingTotal = full.RemainingTotal;
            SelectedDoc.Notes = full.Notes;
            // The setter does not fire for the same reference, so raising the change here makes
            // bindings re-read the updated object.
            OnPropertyChanged(nameof(SelectedDoc));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Takes only the first match. When there is no match, Party becomes null, which also drops any
    /// earlier choice.
    /// </summary>
    private async Task SearchPartyAsync()
    {
        Busy = true;
        try
        {
            var parties = await _api.GetPartiesAsync(PartySearch.Trim());
            Party = parties.FirstOrDefault();
            Status = Party != null ? $"Cari: {PartyLabel}" : "Cari bulunamadı";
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

    private async Task SearchItemAsync()
    {
        Busy = true;
        try
        {
            var q = ItemSearch.Trim();
            // 1) Önce barkoda göre tam eşleşme.
            var lookup = await _api.LookupItemByBarcodeAsync(q);
            // If the barcode names a variant present in AvailableVariants, that variant is chosen;
            // otherwise the first variant picked by the SelectedItem setter stays selected.
            if (lookup is { Found: true, Item: not null })
            {
                SelectedItem = lookup.Item;
                if (!string.IsNullOrWhiteSpace(lookup.ItemVariantId))
                    SelectedVariant = AvailableVariants.FirstOrDefault(v => v.Id == lookup.ItemVariantId) ?? SelectedVariant;
                Status = $"Ürün: {ItemLabel}";
                return;
            }

            // 2) Kod/isim içeren arama.
            var items = await _api.SearchItemsAsync(q, 20);
            // The fallback search passes 20 and keeps only the first result. No result sets
            // SelectedItem to null, which also empties the variant list.
            SelectedItem = items.FirstOrDefault();
            Status = SelectedItem != null ? $"Ürün: {ItemLabel}" : "Ürün bulunamadı";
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
    /// Each call appends a new row, even for an item already in Lines; rows are never merged.
    /// SelectedItem is kept while ItemSearch is cleared, so pressing Add again adds another row of
    /// the same item.
    /// </summary>
    private void AddLine()
    {
        if (SelectedItem == null) return;
        var variant = SelectedVariant ?? SelectedItem.Variants?.FirstOrDefault();
        // ?? binds tighter than ?:. A purchase takes the variant's purchase price or 0, and a sale
        // takes the variant's sale price or the item's DisplayPrice.
        var price = _isPurchase ? variant?.PurchasePrice ?? 0 : variant?.SalePrice ?? SelectedItem.DisplayPrice;
        // The VAT rate falls back to 10 when the item's rate is 0 or negative. The price text uses
        // the invariant "0.##" format, so 12.5 becomes "12.5" and 100 becomes "100".
        var row = new InvoiceLineRowVm
        {
            ItemId = SelectedItem.Id,
            ItemVariantId = variant?.Id,
            Code = SelectedItem.Code,
            Name = SelectedItem.Name,
            VariantLabel = variant?.DisplayLabel ?? "",
            Unit = SelectedItem.Unit,
            TaxRate = SelectedItem.VatRate > 0 ? SelectedItem.VatRate : 10,
            QtyText = "1",
            PriceText = price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        };
        // Re-raises the grand total when a row's quantity, price, discount or total changes, so
        // the total follows edits made inside the grid.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(InvoiceLineRowVm.LineTotal) or nameof(InvoiceLineRowVm.QtyText)
                or nameof(InvoiceLineRowVm.PriceText) or nameof(InvoiceLineRowVm.DiscountText))
            {
                OnPropertyChanged(nameof(GrandTotal));
                OnPropertyChanged(nameof(GrandTotalText));
            }
        };
        Lines.Add(row);
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(GrandTotalText));
        CommandManager.InvalidateRequerySuggested();
        ItemSearch = "";
        Status = $"Satır eklendi · Toplam {GrandTotalText}";
    }

    /// <summary>
    /// Removing the selected row also clears SelectedLine, so Remove stays disabled until another
    /// row is chosen.
    /// </summary>
    private void RemoveLine()
    {
        if (SelectedLine == null) return;
        Lines.Remove(SelectedLine);
        SelectedLine = null;
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(GrandTotalText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Resets lines, party, item (its variants go through the SelectedItem setter), number and
    /// notes. UpdateStock, OnAccount, AllowNegativeStock, PartySearch and ItemSearch keep their
    /// values.
    /// </summary>
    private void ClearForm()
    {
        Lines.Clear();
        Party = null;
        SelectedItem = null;
        DocumentNumber = "";
        Notes = "";
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(GrandTotalText));
        Status = "Form temizlendi";
    }

    /// <summary>
    /// Used for order and dispatch saves; it sends each row's numeric Qty and Price rather than the
    /// text the user typed.
    /// </summary>
    private List<TradeLineRequest> BuildTradeLines() =>
        Lines.Select(l => new TradeLineRequest
        {
            ItemId = l.ItemId,
            ItemVariantId = l.ItemVariantId,
            Quantity = l.Qty,
            Unit = l.Unit,
            UnitPrice = l.Price,
            TaxRate = l.TaxRate,
            LineTotal = l.LineTotal,
            DiscountPercent = l.DiscountPercent
        }).ToList();

    private async Task SaveAsync()
    {
        // Repeats the CanExecute check, because Execute can be reached without it.
        if (Lines.Count == 0)
        {
            Status = "En az bir satır ekleyin";
            return;
        }

        Busy = true;
        Status = "Kaydediliyor...";
        try
        {
            DocumentDto doc;
            // Only the order and dispatch requests carry this side code; the invoice requests use
            // separate endpoints per side.
            var side = _isPurchase ? "PURCHASE" : "SALES";

            // Order, dispatch and purchase invoice requests send the local date as yyyy-MM-dd, and
            // send blank notes or a blank number as null. PartyId may be null, since nothing here
            // requires a party.
            if (_kind == TradeDocKind.Order)
            {
                doc = await _api.CreateTradeOrderAsync(new TradeDocumentRequest
                {
                    Side = side,
                    PartyId = Party?.Id,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    DocumentNumber = string.IsNullOrWhiteSpace(DocumentNumber) ? null : DocumentNumber.Trim(),
                    Date = DateTime.Today.ToString("yyyy-MM-dd"),
                    Lines = BuildTradeLines()
                });
            }
            else if (_kind == TradeDocKind.Dispatch)
            {
                // Beyond the order request, a dispatch also sends AllowNegativeStock.
                doc = await _api.CreateTradeDispatchAsync(new TradeDocumentRequest
                {
                    Side = side,
                    PartyId = Party?.Id,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    DocumentNumber = string.IsNullOrWhiteSpace(DocumentNumber) ? null : DocumentNumber.Trim(),
                    Date = DateTime.Today.ToString("yyyy-MM-dd"),
                    AllowNegativeStock = AllowNegativeStock,
                    Lines = BuildTradeLines()
                });
            }
            else if (_isPurchase)
            {
                // A purchase invoice also sends UpdateStock and the GrandTotal computed on this
                // side, with the same per-line fields as the trade lines.
                doc = await _api.CreatePurchaseDocumentAsync(new PurchaseDocumentRequest
                {
                    PartyId = Party?.Id,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    DocumentNumber = string.IsNullOrWhiteSpace(DocumentNumber) ? null : DocumentNumber.Trim(),
                    Date = DateTime.Today.ToString("yyyy-MM-dd"),
                    UpdateStock = UpdateStock,
                    GrandTotal = GrandTotal,
                    Lines = Lines.Select(l => new PurchaseLineRequest
                    {
                        ItemId = l.ItemId,
                        ItemVariantId = l.ItemVariantId,
                        Quantity = l.Qty,
                        Unit = l.Unit,
                        UnitPrice = l.Price,
                        TaxRate = l.TaxRate,
                        LineTotal = l.LineTotal,
                        DiscountPercent = l.DiscountPercent
                    }).ToList()
                });
            }
            else
            {
                // Satış faturası — ERP mali belge (e-Fatura yok)
                var sale = await _api.CreateSaleAsync(new SaleRequest
                {
                    PartyId = Party?.Id,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    OrderSource = "ERP",
                    DeferFiscal = false,
                    OnAccount = OnAccount,
                    AllowNegativeStock = AllowNegativeStock,
                    Lines = Lines.Select(l => new SaleLineRequest
                    {
                        ItemId = l.ItemId,
                        ItemVariantId = l.ItemVariantId,
                        Quantity = l.Qty,
                        Unit = l.Unit,
                        UnitPrice = l.Price,
                        TaxRate = l.TaxRate,
                        LineTotal = l.LineTotal,
                        PriceIncludesVat = true,
                        DiscountPercent = l.DiscountPercent
                    }).ToList()
                });
                // A sales invoice sends no date or document number, marks prices as VAT-inclusive
                // and sends DeferFiscal false. Its response is not a DocumentDto, so the number is
                // read from its "documentNumber" property, or shown as "?" when that is absent.
                // The branch returns early because the shared success path below needs doc.
                var no = sale.TryGetProperty("documentNumber", out var dn) ? dn.GetString() : "?";
                Status = $"Satış faturası kaydedildi: {no}";
                System.Windows.MessageBox.Show(
                    $"Satış faturası {no} kaydedildi.\n\nE-Fatura için «e-Fatura gönder» ekranını kullanın.",
                    PageTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                ClearForm();
                await LoadListAsync();
                return;
            }

            // The shared success path for orders, dispatches and purchase invoices.
            Status = $"{PageTitle} kaydedildi: {doc.DocumentNumber}";
            System.Windows.MessageBox.Show(
                $"{PageTitle} {doc.DocumentNumber} kaydedildi.",
                PageTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // The form is cleared before the reload. LoadListAsync sets Busy false in its own
            // finally, before this method's finally runs.
            ClearForm();
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            // On failure the form is kept as it was, so the user can correct it and save again.
            Status = ex.Message;
            System.Windows.MessageBox.Show(ex.Message, PageTitle,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// The target is "DISPATCH" or "INVOICE"; anything other than "DISPATCH" is worded as an
    /// invoice in the dialog.
    /// </summary>
    private async Task ConvertAsync(string target)
    {
        if (SelectedDoc == null) return;
        var label = target == "DISPATCH" ? "irsaliyeye" : "faturaya";
        if (System.Windows.MessageBox.Show(
                $"{SelectedDoc.DocumentNumber} belgesi {label} aktarılsın mı?\n(Kalan satırlar aktarılır)",
                "Belge aktar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;

        Busy = true;
        Status = "Aktarılıyor...";
        try
        {
            // SelectedDoc.Id is read before the await. OnAccount is always true for conversions.
            var created = await _api.ConvertDocumentAsync(SelectedDoc.Id, new ConvertDocumentRequest
            {
                Target = target,
                OnAccount = true,
                AllowNegativeStock = AllowNegativeStock
            });
            Status = $"Oluşturuldu: {created.DocumentType} #{created.DocumentNumber}";
            System.Windows.MessageBox.Show(Status, "Aktarım", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // The reload lists the source document's type, not the type just created, whose type
            // and number appear only in Status and the dialog.
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            System.Windows.MessageBox.Show(ex.Message, "Aktarım hatası",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task CancelAsync()
    {
        if (SelectedDoc == null) return;
        if (System.Windows.MessageBox.Show($"{SelectedDoc.DocumentNumber} iptal edilsin mi?",
                "İptal", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes) return;

        Busy = true;
        try
        {
            // Cancellation forwards AllowNegativeStock. On success the list is reloaded, and on
            // error the message goes to both Status and a dialog.
            await _api.CancelTradeDocumentAsync(SelectedDoc.Id, AllowNegativeStock);
            Status = "Belge iptal edildi";
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            System.Windows.MessageBox.Show(ex.Message, "İptal hatası",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }
}
