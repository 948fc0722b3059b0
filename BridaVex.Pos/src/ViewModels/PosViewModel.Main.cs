/*
 * Holds the sale screen's state and commands: a cart of CartLine objects, payment splits keyed by
 * payment method, and a lock that holds while a sale document waits for the fiscal device. Items
 * reach the cart through AddItem from a barcode lookup, the inline search, the search window or
 * quick buttons. A weighed item without a quantity waits in a pending slot until a weight is typed
 * or read from the scale. Totals and paid amounts are computed from Cart, DocumentDiscount and the
 * splits, so every change must call RefreshCartTotals or SyncPaidBannerFromSplits to update the
 * view. ActivateAsync loads company settings, payment methods, registers, parties and quick
 * buttons when the page opens.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using BridaVex.Licensing.Services;
using BridaVex.Pos.Views;
using BridaVex.Shared.Configuration;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.Services.Scales;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

/// <summary>
/// The sale screen: cart, adding items (barcode, search, quick buttons, weighed items), discounts,
/// payments and checkout, held carts, returns, shifts and the fiscal device wait.
/// </summary>
public sealed partial class PosViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly LicenseStateService _licenseState;
    private readonly Action _goBack;
    /// <summary>
    /// Amount paid per payment method key, one entry per method; PaidTotal, CashPaid, CardPaid,
    /// Remaining and PaymentSplitRows are all derived from it.
    /// </summary>
    private readonly Dictionary<string, double> _paymentSplits = new();
    /// <summary>
    /// Replaced by ReloadSettings, which ActivateAsync also calls, so values read on the settings
    /// page reach the cart.
    /// </summary>
    private ClientSettings _settings;
    private string? _currentShiftId;
    /// <summary>
    /// Non-empty while a sale document waits for the fiscal device; HasFiscalLock and everything
    /// built on it read this field.
    /// </summary>
    private string? _pendingFiscalDocumentId;
    private List<PaymentLine> _pendingFiscalPayments = new();
    private CancellationTokenSource? _fiscalWaitCts;
    /// <summary>
    /// Company settings as returned by the server; used to parse the payment methods and to
    /// classify each split key as cash or not.
    /// </summary>
    private JsonElement? _companySettings;
    private string? _companyName;
    private string? _companyTaxNumber;
    /// <summary>
    /// Item and variant waiting for a weight; non-null means the weight prompt is showing.
    /// </summary>
    private (ItemDto Item, ItemVariantDto? Variant)? _pendingWeighted;
    /// <summary>
    /// Makes the shared scale reconnect at most once for the lifetime of this view model.
    /// </summary>
    private bool _scaleStarted;

    private CartLine? _selectedCartLine;
    private PartyDto? _selectedParty;
    private CashRegisterDto? _selectedCashRegister;
    private PosPaymentMethodOption? _selectedPayMethod;
    private QuickProductGroup? _selectedQuickGroup;
    private string _status = "";
    private bool _busy;
    private string _paymentAmount = "";
    private bool _paymentPanelVisible;
    private bool _paymentPartialMode;
    private bool _partialOpen;
    private bool _isReturnMode;
    private double _documentDiscount;
    private string _documentDiscountInput = "";
    private string _lineDiscountInput = "";
    private bool _fiscalHardFail;
    private bool _fiscalWaitVisible;
    private bool _showFiscalCancelledBanner;
    private string _fiscalPanelTitle = "Cihazda ödeme / fiş bekleniyor";
    private string _fiscalPanelHint = "Sepet cihaza gitti. Ödeme cihaz üzerinde tamamlanınca fiş/e-belge oluşur; durum otomatik kontrol edilir.";
    private string _shiftLabel = "Vardiya: —";
    private bool _priceCheckMode;
    private string _barcodeInput = "";
    private string _searchQuery = "";
    private bool _showSearchResults;
    private string _weightInput = "";
    private bool _lineEditActive;
    private string _lineEditName = "";
    private string _lineEditQuantity = "";
    private string _lineEditPrice = "";

    public PosViewModel(ApiClient api, LicenseStateService licenseState, Action goBack)
    {
        _api = api;
        _licenseState = licenseState;
        _goBack = goBack;
        _settings = SettingsService.Load();
        // Parsing null settings gives a method list before any company is loaded; ActivateAsync
        // replaces it with the company's enabled methods.
        Replace(PayMethods, CompanyPaymentMethods.Parse(null));
        _selectedPayMethod = PayMethods.FirstOrDefault();
        ResetToRetailParty();

        // Shared guard for commands that start or change a sale: off while a call is busy or while
        // a fiscal document holds the lock.
        Func<bool> canSell = () => !Busy && CanStartNewSale;
        BackCommand = new RelayCommand(() => _goBack());
        EscapeCommand = new RelayCommand(HandleEscape);
        AddBarcodeCommand = new RelayCommand(async () => await AddByBarcodeAsync());
        SearchCommand = new RelayCommand(async () => await SearchAsync());
        AddSearchResultCommand = new RelayCommand(AddSearchResult);
        OpenProductSearchCommand = new RelayCommand(OpenProductSearch);
        QuickButtonCommand = new RelayCommand(p => { if (p is QuickProductButton b) AddItem(b.Item, b.ItemVariant); });
        AssignQuickButtonCommand = new RelayCommand(AssignQuickButton);
        SetButtonSizeCommand = new RelayCommand(p => SetButtonSize(p as string ?? "M"));
        // The parameter is read as an invariant-culture number string, e.g. "40" gives 40.0.
        ChangeGroupPanelHeightCommand = new RelayCommand(p => ChangeGroupPanelHeight(double.Parse((string)p!, CultureInfo.InvariantCulture)));
        ConfirmWeightedCommand = new RelayCommand(ConfirmWeighted);
        CancelWeightedCommand = new RelayCommand(CancelPendingWeighted);
        ChangeQuantityCommand = new RelayCommand(ChangeQuantity);
        EditLineCommand = new RelayCommand(EditLine, canSell);
        ApplyLineEditCommand = new RelayCommand(ApplyLineEdit, canSell);
        RemoveLineCommand = new RelayCommand(RemoveLine);
        CloseLineEditCommand = new RelayCommand(CloseLineEdit);
        ApplyDiscountCommand = new RelayCommand(ApplyDiscountSmart, canSell);
        OpenPaymentCommand = new RelayCommand(OpenPaymentPanel, canSell);
        ClosePaymentCommand = new RelayCommand(ClosePaymentPanel);
        TogglePartialCommand = new RelayCommand(() => PaymentPartialMode = !PaymentPartialMode);
        AddPartialPaymentCommand = new RelayCommand(AddPartialPayment);
        CheckoutCashCommand = new RelayCommand(async () => await CheckoutFullAsync("CASH"), canSell);
        CheckoutCardCommand = new RelayCommand(async () => await CheckoutFullAsync("CARD"), canSell);
        CheckoutPartialCommand = new RelayCommand(async () => await CheckoutPartialAsync(), canSell);
        CheckoutOnAccountCommand = new RelayCommand(async () => await CheckoutOnAccountAsync(), canSell);
        // The fiscal commands check only Busy, not canSell, because they are the way out of the
        // lock that canSell blocks on.
        ConfirmFiscalPaidCommand = new RelayCommand(async () => await ConfirmFiscalPaidAsync(), () => !Busy);
        RetryFiscalCommand = new RelayCommand(async () => await RetryFiscalPaymentAsync(), () => !Busy);
        CancelFiscalWaitCommand = new RelayCommand(async () => await CancelFiscalWaitAsync(), () => !Busy);
        ReleaseCartCommand = new RelayCommand(async () => await ReleaseCartAfterFiscalAsync(), () => !Busy);
        OpenHeldCartCommand = new RelayCommand(OpenHeldCart, canSell);
        RestoreHeldCartCommand = new RelayCommand(() => RestoreHeldCart(null), canSell);
        ToggleReturnModeCommand = new RelayCommand(ToggleReturnMode, canSell);
        LoadReturnCommand = new RelayCommand(async () => await LoadReturnFromSaleAsync(), canSell);
        ToggleShiftCommand = new RelayCommand(async () => await ToggleShiftAsync(), () => !Busy);
        PriceCheckCommand = new RelayCommand(OpenPriceCheck);
    }

    public event Action? FocusBarcodeRequested;

    public ObservableCollection<CartLine> Cart { get; } = new();
    public ObservableCollection<PartyDto> Parties { get; } = new();
    public ObservableCollection<CashRegisterDto> CashRegisters { get; } = new();
    public ObservableCollection<PosPaymentMethodOption> PayMethods { get; } = new();
    public ObservableCollection<QuickProductGroup> QuickGroups { get; } = new();
    public ObservableCollection<ProductSearchRow> SearchResults { get; } = new();
    public ObservableCollection<DocumentDto> PendingDocuments { get; } = new();

    public ICommand BackCommand { get; }
    public ICommand EscapeCommand { get; }
    public ICommand AddBarcodeCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand AddSearchResultCommand { get; }
    public ICommand OpenProductSearchCommand { get; }
    public ICommand QuickButtonCommand { get; }
    public ICommand AssignQuickButtonCommand { get; }
    public ICommand SetButtonSizeCommand { get; }
    public ICommand ChangeGroupPanelHeightCommand { get; }
    public ICommand ConfirmWeightedCommand { get; }
    public ICommand CancelWeightedCommand { get; }
    public ICommand ChangeQuantityCommand { get; }
    public ICommand EditLineCommand { get; }
    public ICommand ApplyLineEditCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand CloseLineEditCommand { get; }
    public ICommand ApplyDiscountCommand { get; }
    public ICommand OpenPaymentCommand { get; }
    public ICommand ClosePaymentCommand { get; }
    public ICommand TogglePartialCommand { get; }
    public ICommand AddPartialPaymentCommand { get; }
    public ICommand CheckoutCashCommand { get; }
    public ICommand CheckoutCardCommand { get; }
    public ICommand CheckoutPartialCommand { get; }
    public ICommand CheckoutOnAccountCommand { get; }
    public ICommand ConfirmFiscalPaidCommand { get; }
    public ICommand RetryFiscalCommand { get; }
    public ICommand CancelFiscalWaitCommand { get; }
    public ICommand ReleaseCartCommand { get; }
    public ICommand OpenHeldCartCommand { get; }
    public ICommand RestoreHeldCartCommand { get; }
    public ICommand ToggleReturnModeCommand { get; }
    public ICommand LoadReturnCommand { get; }
    public ICommand ToggleShiftCommand { get; }
    public ICommand PriceCheckCommand { get; }

    public bool Busy
    {
        get => _busy;
        set
        {
            // Every command's CanExecute is re-evaluated, since canSell and the fiscal guards read
            // Busy.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Status { get => _status; set => SetField(ref _status, value); }
    public CartLine? SelectedCartLine { get => _selectedCartLine; set => SetField(ref _selectedCartLine, value); }
    public PartyDto? SelectedParty { get => _selectedParty; set => SetField(ref _selectedParty, value); }
    public CashRegisterDto? SelectedCashRegister { get => _selectedCashRegister; set => SetField(ref _selectedCashRegister, value); }

    public PosPaymentMethodOption? SelectedPayMethod
    {
        get => _selectedPayMethod;
        set
        {
            if (SetField(ref _selectedPayMethod, value))
                OnPropertyChanged(nameof(PaymentMethodCash));
        }
    }

    /// <summary>The chosen method is booked as cash (no choice counts as cash).</summary>
    public bool PaymentMethodCash => SelectedPayMethod is null || SelectedPayMethod.FiscalKind == "CASH";

    public QuickProductGroup? SelectedQuickGroup
    {
        get => _selectedQuickGroup;
        set
        {
            // Setting the same group again does nothing; otherwise each group's IsSelected flag
            // follows the choice, so only one group is marked.
            if (!SetField(ref _selectedQuickGroup, value))
                return;
            foreach (var g in QuickGroups)
                g.IsSelected = g == value;
        }
    }

    public string PaymentAmount { get => _paymentAmount; set => SetField(ref _paymentAmount, value); }
    public bool PaymentPanelVisible { get => _paymentPanelVisible; set => SetField(ref _paymentPanelVisible, value); }
    public bool PaymentPartialMode { get => _paymentPartialMode; set => SetField(ref _paymentPartialMode, value); }
    /// <summary>The split list of the payment panel is expanded.</summary>
    public bool PartialOpen { get => _partialOpen; set => SetField(ref _partialOpen, value); }
    public bool IsReturnMode { get => _isReturnMode; set => SetField(ref _isReturnMode, value); }

    public double DocumentDiscount
    {
        get => _documentDiscount;
        set
        {
            // A discount change re-notifies the totals and the remaining amount.
            if (SetField(ref _documentDiscount, value))
                RefreshCartTotals();
        }
    }

    public string DocumentDiscountInput { get => _documentDiscountInput; set => SetField(ref _documentDiscountInput, value); }
    public string LineDiscountInput { get => _lineDiscountInput; set => SetField(ref _lineDiscountInput, value); }

    public bool FiscalHardFail
    {
        get => _fiscalHardFail;
        set
        {
            if (SetField(ref _fiscalHardFail, value))
            {
                // The cancel button and the retry label both depend on the hard-fail flag.
                OnPropertyChanged(nameof(ShowCancelFiscalWait));
                OnPropertyChanged(nameof(FiscalRetryLabel));
            }
        }
    }

    public bool FiscalWaitVisible
    {
        get => _fiscalWaitVisible;
        set
        {
            if (!SetField(ref _fiscalWaitVisible, value))
                return;
            // HasFiscalLock and its dependents read _pendingFiscalDocumentId, which has no
            // notifying setter, so a change of the wait panel's visibility is when the view is
            // told to read them again.
            OnPropertyChanged(nameof(HasFiscalLock));
            OnPropertyChanged(nameof(CanStartNewSale));
            OnPropertyChanged(nameof(ShowConfirmFiscalPaid));
            OnPropertyChanged(nameof(ShowCancelFiscalWait));
        }
    }

    public bool ShowFiscalCancelledBanner { get => _showFiscalCancelledBanner; set => SetField(ref _showFiscalCancelledBanner, value); }
    public string FiscalPanelTitle { get => _fiscalPanelTitle; set => SetField(ref _fiscalPanelTitle, value); }
    public string FiscalPanelHint { get => _fiscalPanelHint; set => SetField(ref _fiscalPanelHint, value); }
    public string ShiftLabel { get => _shiftLabel; set => SetField(ref _shiftLabel, value); }
    public bool PriceCheckMode { get => _priceCheckMode; set => SetField(ref _priceCheckMode, value); }
    public string BarcodeInput { get => _barcodeInput; set => SetField(ref _barcodeInput, value); }
    public string SearchQuery { get => _searchQuery; set => SetField(ref _searchQuery, value); }
    public bool ShowSearchResults { get => _showSearchResults; set => SetField(ref _showSearchResults, value); }
    public string WeightInput { get => _weightInput; set => SetField(ref _weightInput, value); }
    public bool LineEditActive { get => _lineEditActive; set => SetField(ref _lineEditActive, value); }
    public string LineEditName { get => _lineEditName; set => SetField(ref _lineEditName, value); }
    public string LineEditQuantity { get => _lineEditQuantity; set => SetField(ref _lineEditQuantity, value); }
    public string LineEditPrice { get => _lineEditPrice; set => SetField(ref _lineEditPrice, value); }

    /// <summary>A sale document is waiting for the fiscal device; the cart stays locked until that ends.</summary>
    public bool HasFiscalLock => !string.IsNullOrEmpty(_pendingFiscalDocumentId);
    public bool CanStartNewSale => !HasFiscalLock;
    public bool ShowConfirmFiscalPaid => HasFiscalLock;
    /// <summary>
    /// Cancelling the wait is offered only while the failure is not hard; after a hard fail only
    /// confirm and retry remain.
    /// </summary>
    public bool ShowCancelFiscalWait => HasFiscalLock && !FiscalHardFail;
    public string FiscalRetryLabel => FiscalHardFail ? "ÖKC'ye tekrar gönder" : "Cihaza tekrar gönder";

    public bool HasPendingWeighted => _pendingWeighted is not null;
    public string? PendingWeightedName => _pendingWeighted?.Item.Name;

    public bool PricesIncludeVat => _settings.PricesIncludeVat;
    public string CurrencySymbol => CurrencySymbolFor(_settings.CurrencyCode);
    public double CartSubtotal => PosSaleMath.Subtotal(Cart);
    public double CartTotal => PosSaleMath.Total(Cart, DocumentDiscount);
    public string CartTotalText => FormatMoney(CartTotal);
    public string DocumentDiscountText => FormatMoney(DocumentDiscount);
    /// <summary>
    /// Rounded to cents, e.g. splits 12.5 and 7.25 give 19.75.
    /// </summary>
    public double PaidTotal => Math.Round(_paymentSplits.Values.Sum(), 2);
    /// <summary>
    /// A split counts as cash when its key maps to fiscal kind CASH in the company settings;
    /// CardPaid is everything else, so every non-cash method counts as card.
    /// </summary>
    public double CashPaid => _paymentSplits.Where(kv => CompanyPaymentMethods.FiscalKindFor(kv.Key, _companySettings) == "CASH").Sum(kv => kv.Value);
    public double CardPaid => PaidTotal - CashPaid;
    /// <summary>
    /// Remaining is never negative: a cart of 100 with 120 paid gives 0, not -20.
    /// </summary>
    public double Remaining => Math.Max(0, Math.Round(CartTotal - PaidTotal, 2));
    public string RemainingText => FormatMoney(Remaining);
    /// <summary>
    /// Builds a new list on every read, so the view shows changes only after
    /// SyncPaidBannerFromSplits notifies it.
    /// </summary>
    public List<PaymentLine> PaymentSplitRows => _paymentSplits.Select(kv => new PaymentLine { PaymentMethod = kv.Key, Amount = kv.Value }).ToList();

    /// <summary>
    /// A stored size of zero or less falls back to the medium preset.
    /// </summary>
    public double QuickButtonWidth => _settings.PosQuickButtonWidth > 0 ? _settings.PosQuickButtonWidth : SizeToDims("M").Width;
    public double QuickButtonHeight => _settings.PosQuickButtonHeight > 0 ? _settings.PosQuickButtonHeight : SizeToDims("M").Height;
    /// <summary>
    /// Tile metrics come from the size label inferred from the effective width and height.
    /// </summary>
    public QuickTileMetrics TileMetrics => QuickTileMetrics.ForSize(InferButtonSizeLabel(QuickButtonWidth, QuickButtonHeight));
    public double GroupPanelHeight => _settings.PosGroupPanelHeight;

    /// <summary>Loads what the sale page shows, then opens the shift silently.</summary>
    public async Task ActivateAsync()
    {
        // Settings are reloaded first so VAT mode, currency and scale flags are current before
        // anything below uses them.
        ReloadSettings();
        FocusBarcodeRequested?.Invoke();
        try
        {
            var company = await _api.GetCurrentCompanyAsync();
            _companyName = company.Name;
            _companyTaxNumber = company.TaxNumber;
            _companySettings = company.Settings;
            Replace(PayMethods, CompanyPaymentMethods.Parse(_companySettings).Where(m => m.Enabled));
            SelectedPayMethod = PayMethods.FirstOrDefault();

            // The previous register id is kept across the reload, so the same register stays
            // selected; if it is gone, the first register is used, or null when the list is empty.
            var registerId = SelectedCashRegister?.Id;
            Replace(CashRegisters, await _api.GetCashRegistersAsync(active: true));
            SelectedCashRegister = CashRegisters.FirstOrDefault(c => c.Id == registerId) ?? CashRegisters.FirstOrDefault();

            var partyId = SelectedParty?.Id;
            Replace(Parties, await _api.GetPartiesAsync(""));
            // Parties[0] below relies on EnsureRetailPartySeed leaving at least one party in the
            // list.
            EnsureRetailPartySeed();
            SelectedParty = Parties.FirstOrDefault(p => p.Id == partyId) ?? Parties[0];

            await LoadQuickButtonsAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }

        await LoadPendingDocumentsAsync();
        // A shift is opened without a prompt only when none is recorded yet.
        if (string.IsNullOrEmpty(_currentShiftId))
            await EnsureShiftAsync(forcePrompt: false);
        if (_settings.ScaleEnabled && !_scaleStarted)
        {
            // The flag is set before the reconnect starts, so later activations never start a
            // second reconnect.
            _scaleStarted = true;
            ScaleReaderService.Instance.ReloadSettings();
            _ = ScaleReaderService.Instance.ReconnectAsync();
        }
    }

    /// <summary>Settings saved on the settings page: VAT mode, currency, scale and tile sizes.</summary>
    public void ReloadSettings()
    {
        _settings = SettingsService.Load();
        NotifyTouchAndButtonSizes();
        OnPropertyChanged(nameof(GroupPanelHeight));
        OnPropertyChanged(nameof(PricesIncludeVat));
        OnPropertyChanged(nameof(CurrencySymbol));
        RefreshCartTotals();
    }

    /// <summary>
    /// Refills the collection in place, because the collection properties are get-only and the view
    /// stays bound to the same instance.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    private void NotifyTouchAndButtonSizes()
    {
        OnPropertyChanged(nameof(QuickButtonWidth));
        OnPropertyChanged(nameof(QuickButtonHeight));
        OnPropertyChanged(nameof(TileMetrics));
    }

    /// <summary>"12,5" and "12.5" both read 12.5; anything unreadable is 0.</summary>
    private static double ParseAmount(string text) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void RefreshCartTotals()
    {
        OnPropertyChanged(nameof(CartSubtotal));
        OnPropertyChanged(nameof(CartTotal));
        OnPropertyChanged(nameof(CartTotalText));
        OnPropertyChanged(nameof(DocumentDiscountText));
        // The paid banner is re-notified too, because Remaining depends on CartTotal.
        SyncPaidBannerFromSplits();
    }

    private void SyncPaidBannerFromSplits()
    {
        OnPropertyChanged(nameof(PaidTotal));
        OnPropertyChanged(nameof(CashPaid));
        OnPropertyChanged(nameof(CardPaid));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(PaymentSplitRows));
    }

    private void ClearPaymentSplits()
    {
        _paymentSplits.Clear();
        SyncPaidBannerFromSplits();
    }

    private static bool RequiresFiscalDeviceWait(CreateSaleResponse response) =>
        string.Equals(response.FiscalStatus, "PENDING", StringComparison.OrdinalIgnoreCase);

    private async Task LoadPendingDocumentsAsync()
    {
        try
        {
            Replace(PendingDocuments, await _api.GetPendingDocumentsAsync());
        }
        catch
        {
            /* the list is informational; the status keeps the sale's message */
        }
    }

    private async Task LoadQuickButtonsAsync()
    {
        // The current group id is kept so the same group stays selected after the reload; groups
        // are shown in SortOrder.
        var groupId = SelectedQuickGroup?.Id;
        var groups = await _api.GetQuickButtonGroupsAsync();
        Replace(QuickGroups, groups.OrderBy(g => g.SortOrder).Select(g => new QuickProductGroup(g)));
        SelectedQuickGroup = QuickGroups.FirstOrDefault(g => g.Id == groupId) ?? QuickGroups.FirstOrDefault();
    }

    private async Task AddByBarcodeAsync()
    {
        var code = BarcodeInput.Trim();
        // The field is cleared before the lookup, so it is empty for the next scan whatever the
        // result.
        BarcodeInput = "";
        if (code.Length == 0)
            return;
        try
        {
            var found = await _api.LookupItemByBarcodeAsync(code);
            // Rejects a null response, Found set to false, or a missing item.
            if (found is not { Found: true, Item: { } item })
            {
                Status = $"Barkod bulunamadı: {code}";
                return;
            }

            // Prefers the variant the barcode matched, then the first variant, and null for an
            // item without variants.
            var variant = item.Variants.FirstOrDefault(v => v.Id == found.ItemVariantId) ?? item.Variants.FirstOrDefault();
            // Price check mode only shows the price; the cart is not touched.
            if (PriceCheckMode)
                Status = $"{item.Name}: {FormatMoney(PosSaleMath.PriceOf(item, variant))}";
            else
                AddItem(item, variant);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private async Task SearchAsync()
    {
        var q = SearchQuery.Trim();
        if (q.Length == 0)
        {
            ClearSearchSilent();
            return;
        }

        try
        {
            // At most 50 items are requested, but each item expands to one row per variant, so
            // more than 50 rows can appear.
            Replace(SearchResults, ProductSearchRow.From(await _api.SearchItemsAsync(q, 50)));
            ShowSearchResults = true;
            Status = SearchResults.Count == 0 ? $"Ürün bulunamadı: {q}" : $"{SearchResults.Count} sonuç";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private void AddSearchResult(object? row)
    {
        if (row is not ProductSearchRow r)
            return;
        AddItem(r.Item, r.Variant);
        ClearSearchSilent();
    }

    private void ClearSearchSilent()
    {
        SearchQuery = "";
        SearchResults.Clear();
        ShowSearchResults = false;
    }

    /// <summary>
    /// Adds one unit (or the given quantity) at the item's price. A weighed item without a quantity
    /// takes a steady scale weight when auto-add is on, otherwise it waits for the weight.
    /// </summary>
    private void AddItem(ItemDto item, ItemVariantDto? variant, double? quantity = null)
    {
        // While a document is at the fiscal device, every way of adding an item stops here.
        if (HasFiscalLock)
        {
            Status = "Cihazda bekleyen satış var — önce onu bitirin";
            return;
        }

        variant ??= item.Variants.FirstOrDefault();
        // Weighed items never merge with an existing line and are booked in KG.
        var weighted = ItemWeightHelper.IsWeighted(item) || ItemWeightHelper.IsScaleItem(item);
        if (weighted && quantity is null)
        {
            var scale = ScaleReaderService.Instance;
            // Auto-add needs the scale enabled, auto-add on, a stable reading and a weight above
            // zero; otherwise the item waits in _pendingWeighted and the cart stays unchanged.
            if (_settings.ScaleEnabled && _settings.ScaleAutoAdd && scale.IsStable && scale.CurrentWeight > 0)
            {
                quantity = scale.CurrentWeight;
            }
            else
            {
                _pendingWeighted = (item, variant);
                WeightInput = "";
                OnPropertyChanged(nameof(HasPendingWeighted));
                OnPropertyChanged(nameof(PendingWeightedName));
                Status = $"{item.Name}: ağırlığı (kg) girin veya teraziden alın";
                return;
            }
        }

        // The same PosSaleMath.PriceOf is used for price checks and search rows, so all three show
        // the same price.
        var price = PosSaleMath.PriceOf(item, variant);
        // Another unit of a plain line already in the cart raises its quantity.
        var line = weighted ? null : Cart.FirstOrDefault(l => l.ItemId == item.Id && l.ItemVariantId == (variant?.Id ?? "")
            && l.UnitPrice == price && l.DiscountPercent == 0 && l.DisplayNameOverride == null);
        // A match needs the same item and variant (empty string when none), the same unit price,
        // no discount and no renamed label; e.g. scanning one code three times gives one line with
        // quantity 3.
        if (line != null)
        {
            line.Quantity += quantity ?? 1;
        }
        else
        {
            line = new CartLine
            {
                ItemId = item.Id,
                ItemVariantId = variant?.Id ?? "",
                Name = new ProductSearchRow(item, variant).Name,
                Code = item.Code,
                Unit = item.Unit,
                UnitCode = weighted ? "KG" : "ADET",
                SellByWeight = weighted,
                Barcode = variant?.Barcode,
                UnitPrice = price,
                TaxRate = item.VatRate,
                PriceIncludesVat = PricesIncludeVat,
                Quantity = quantity ?? 1
            };
            Cart.Add(line);
        }

        // Any new item hides the fiscal-cancelled banner.
        ShowFiscalCancelledBanner = false;
        RefreshCartTotals();
        Status = $"{line.DisplayName} · {line.Quantity:0.###} {line.Unit}";
    }

    /// <summary>The typed weight, else the scale's current weight.</summary>
    private void ConfirmWeighted()
    {
        if (_pendingWeighted is not { } pending)
            return;
        // The typed weight comes first; a blank or unreadable entry falls back to the scale only
        // when the scale is enabled, e.g. a reading of 0.4567 adds 0.457 kg.
        var kg = ParseAmount(WeightInput);
        if (kg <= 0 && _settings.ScaleEnabled)
            kg = ScaleReaderService.Instance.CurrentWeight;
        if (kg <= 0)
        {
            Status = "Ağırlık girin (kg) — teraziden okuma yok";
            return;
        }

        // The pending slot is cleared before AddItem, and because a quantity is passed, AddItem
        // does not put the item back in the slot.
        CancelPendingWeighted();
        AddItem(pending.Item, pending.Variant, Math.Round(kg, 3));
    }

    private void CancelPendingWeighted()
    {
        _pendingWeighted = null;
        WeightInput = "";
        OnPropertyChanged(nameof(HasPendingWeighted));
        OnPropertyChanged(nameof(PendingWeightedName));
    }

    /// <summary>"+" or "-" one unit on the selected line; at zero the line goes.</summary>
    private void ChangeQuantity(object? step)
    {
        if (SelectedCartLine is not { } line || HasFiscalLock)
            return;
        // "-" subtracts one and any other parameter adds one; e.g. a 0.4 kg line with "-" gives
        // -0.6, so the line is removed.
        var qty = line.Quantity + (step as string == "-" ? -1 : 1);
        if (qty > 0)
            line.Quantity = qty;
        else
            RemoveLine();
        RefreshCartTotals();
    }

    private void EditLine()
    {
        if (SelectedCartLine is not { } line)
        {
            Status = "Düzenlemek için sepet satırı seçin";
            return;
        }

        // Values are written in invariant format so ParseAmount reads them back unchanged.
        LineEditName = line.DisplayName;
        LineEditQuantity = line.Quantity.ToString("0.###", CultureInfo.InvariantCulture);
        LineEditPrice = line.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture);
        LineEditActive = true;
    }

    private void ApplyLineEdit()
    {
        if (SelectedCartLine is not { } line)
        {
            CloseLineEdit();
            return;
        }

        var qty = ParseAmount(LineEditQuantity);
        var price = ParseAmount(LineEditPrice);
        // An unreadable field parses as 0 and is rejected here, which leaves the edit panel open.
        if (qty <= 0 || price <= 0)
        {
            Status = "Geçersiz miktar veya fiyat";
            return;
        }

        line.Quantity = qty;
        line.UnitPrice = price;
        var name = LineEditName.Trim();
        // The override stays null when the name is blank or unchanged, so the line can still merge
        // with later scans of the same item.
        line.DisplayNameOverride = name.Length == 0 || name == line.Name ? null : name;
        CloseLineEdit();
        RefreshCartTotals();
    }

    private void RemoveLine()
    {
        // Lines cannot be removed while the fiscal lock is held.
        if (SelectedCartLine is not { } line || HasFiscalLock)
            return;
        Cart.Remove(line);
        SelectedCartLine = null;
        CloseLineEdit();
        RefreshCartTotals();
    }

    private void CloseLineEdit() => LineEditActive = false;

    private void OpenPaymentPanel()
    {
        if (Cart.Count == 0)
        {
            Status = "Sepet boş";
            return;
        }

        PaymentPanelVisible = true;
    }

    private void ClosePaymentPanel()
    {
        PaymentPanelVisible = false;
        // Closing the panel also leaves partial mode, so the next opening starts in full-payment
        // mode.
        PaymentPartialMode = false;
    }

    /// <summary>Records the cart as unpaid (or part-paid) on the chosen party's account.</summary>
    private async Task CheckoutOnAccountAsync()
    {
        // Only splits above zero become payments; an empty list means a sale with nothing paid.
        var paid = _paymentSplits.Where(kv => kv.Value > 0).Select(kv => new PaymentLine { PaymentMethod = kv.Key, Amount = kv.Value }).ToList();
        PaymentPanelVisible = false;
        await SubmitSaleAsync(paid, onAccount: true);
    }

    /// <summary>Add-to-cart search window; the parameter "weighted" lists only weighed items.</summary>
    private void OpenProductSearch(object? mode)
    {
        // Rows picked in the window go through AddItem, so the fiscal lock and the weight rules
        // apply to them as well.
        ProductSearchWindow.Open(OwnerWindow, _api,
            new ProductSearchOptions { InitialQuery = SearchQuery, WeightedOnlyDefault = mode as string == "weighted" },
            row => AddItem(row.Item, row.Variant));
        ClearSearchSilent();
        FocusBarcodeRequested?.Invoke();
    }

    private void AssignQuickButton()
    {
        if (SelectedQuickGroup is not { } group)
        {
            Status = "Hızlı tuş grubu yok";
            return;
        }

        ProductSearchRow? picked = null;
        ProductSearchWindow.Open(OwnerWindow, _api, new ProductSearchOptions { Mode = ProductSearchPickMode.AssignQuickButton }, row => picked = row);
        // picked is read right after Open returns, so only a row chosen by then is saved.
        if (picked != null)
            _ = SaveQuickButtonAsync(group.Id, picked);
    }

    private async Task SaveQuickButtonAsync(string groupId, ProductSearchRow row)
    {
        try
        {
            await _api.AddQuickButtonAsync(groupId, new PosQuickButtonDto { ItemId = row.Item.Id, ItemVariantId = row.Variant?.Id, Label = row.Name });
            // The groups are reloaded so the new button appears; the selected group is kept by
            // LoadQuickButtonsAsync.
            await LoadQuickButtonsAsync();
            Status = "Hızlı tuşa eklendi: " + row.Name;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private void OpenPriceCheck()
    {
        // The window gets the same pricing function as the cart, so checked prices match sale
        // prices.
        new PriceCheckWindow(_api, PosSaleMath.PriceOf) { Owner = OwnerWindow }.ShowDialog();
        FocusBarcodeRequested?.Invoke();
    }
}

/// <summary>One sellable row of a product search: an item with one of its variants.</summary>
public sealed record ProductSearchRow(ItemDto Item, ItemVariantDto? Variant)
{
    /// <summary>
    /// E.g. item "Shirt" with variant label "L" gives "Shirt L"; an empty or missing label gives
    /// the item name alone.
    /// </summary>
    public string Name => Variant?.DisplayLabel is { Length: > 0 } label ? $"{Item.Name} {label}" : Item.Name;
    public double Price => PosSaleMath.PriceOf(Item, Variant);
    /// <summary>
    /// Uses the variant's barcode first, then the item's display barcode.
    /// </summary>
    public string? Barcode => Variant?.Barcode ?? Item.DisplayBarcode;

    /// <summary>
    /// An item without variants gives one row with a null variant; otherwise there is one row per
    /// variant, e.g. three variants give three rows.
    /// </summary>
    public static List<ProductSearchRow> From(IEnumerable<ItemDto> items) =>
        items.SelectMany(i => i.Variants.Count == 0
            ? [new ProductSearchRow(i, null)]
            : i.Variants.Select(v => new ProductSearchRow(i, v))).ToList();
}
