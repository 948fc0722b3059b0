/*
 * Backs a settings screen that edits two kinds of state: per-PC settings and preferences (API host
 * and port, currency, VAT mode, density, item form fields), stored through SettingsService and
 * UiPrefsService, and company-wide settings (scale barcodes, payment methods, code series) carried
 * as a JSON element from the API. The constructor reads only local state, and company data arrives
 * when RefreshCommand runs LoadAsync. Payment method and code series edits stay in observable
 * collections until SaveAllAsync merges them into the last fetched company settings, sends one
 * update and rebuilds the lists from the reply. Unit definitions differ: each add or
 * (de)activation calls the API at once. Each async operation reports success or the exception
 * message through Status.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private UnitDefinitionDto? _selectedUnit;
    /// <summary>
    /// Company settings from the latest successful load or save, used as the base that
    /// SaveAllAsync's Merge chain builds on; null until one of them succeeds.
    /// </summary>
    private JsonElement? _companySettings;
    private PaymentMethodRowVm? _selectedPaymentMethod;
    private CodeSeriesRowVm? _selectedCodeSeries;
    private EdonusumViewModel? _edonusum;
    private string _companyName = "";
    /// <summary>
    /// Host and port defaults are replaced in the constructor by values parsed from the stored base
    /// URL.
    /// </summary>
    private string _apiHost = ClientNetworkHelper.DefaultHost;
    private string _apiPort = ClientNetworkHelper.DefaultPort.ToString();
    private string _currencyCode = "TRY";
    private bool _pricesIncludeVat = true;
    private string _status = "";
    private string _newUnitCode = "";
    private string _newUnitName = "";
    private string _newUnitKind = "PIECE";
    private string _newUnitDecimals = "0";
    /// <summary>
    /// Shown until company settings load, after which LoadAsync or SaveAllAsync overwrites both
    /// scale fields with the parsed values.
    /// </summary>
    private string _scaleBarcodePrefixes = "27,29";
    private string _scaleBarcodeMode = "WEIGHT";
    private bool _densityCompact = true;
    private string _newPaymentLabel = "";
    private string _newPaymentKind = "CASH";
    private string _newSeriesLabel = "";
    private string _newSeriesPrefix = "";

    public ObservableCollection<CodeSeriesRowVm> CodeSeriesRows { get; } = new();
    public ObservableCollection<CodeBindingRowVm> CodeBindingRows { get; } = new();

    public ObservableCollection<string> CurrencyOptions { get; } = new(["TRY", "USD", "EUR", "GBP"]);
    public ObservableCollection<string> ScaleBarcodeModeOptions { get; } = new(["WEIGHT", "PRICE"]);
    public ObservableCollection<UnitDefinitionDto> Units { get; } = new();
    public ObservableCollection<PaymentMethodRowVm> PaymentMethods { get; } = new();

    /// <summary>
    /// Reuses the UnitKindOption shape for the payment method fiscal kind picker; its codes include
    /// the "CASH" default used for NewPaymentKind and in AddPaymentMethod.
    /// </summary>
    public IReadOnlyList<UnitKindOption> FiscalKindOptions { get; } =
    [
        new() { Code = "CASH", Label = "Nakit (ÖKC)" },
        new() { Code = "CARD", Label = "Kart (ÖKC)" },
        new() { Code = "MEAL_CARD", Label = "Yemek kartı (ÖKC)" }
    ];

    public IReadOnlyList<UnitKindOption> UnitKindOptions { get; } =
    [
        new() { Code = "PIECE", Label = "Adet / parça" },
        new() { Code = "WEIGHT", Label = "Ağırlık" },
        new() { Code = "VOLUME", Label = "Hacim" },
        new() { Code = "LENGTH", Label = "Uzunluk" },
        new() { Code = "AREA", Label = "Alan" }
    ];

    public ObservableCollection<ItemFormFieldOptionVm> ItemFormFields { get; } = new();

    /// <summary>
    /// Only local state is read here; company data, units and payment methods stay empty until
    /// RefreshCommand runs LoadAsync.
    /// </summary>
    public SettingsViewModel(ApiClient api)
    {
        _api = api;
        var settings = SettingsService.Load();
        // The stored base URL is split so host and port can be edited apart; SaveLocalSettings
        // joins them again with BuildBaseUrl.
        var (host, port) = ClientNetworkHelper.ParseBaseUrl(settings.ApiBaseUrl);
        _apiHost = host;
        _apiPort = port.ToString();
        _currencyCode = settings.CurrencyCode;
        _pricesIncludeVat = settings.PricesIncludeVat;
        _densityCompact = UiPrefsService.IsCompact();
        LoadItemFormFieldOptions();
        // Parsing null settings seeds the series and binding rows, so the grids and
        // ItemCodePreview have content before any company load.
        ApplyCodeSeriesState(CompanyCodeSeriesSettings.Parse(null));

        RefreshCommand = new RelayCommand(async () => await LoadAsync());
        SaveSettingsCommand = new RelayCommand(async () => await SaveAllAsync());
        // Enabled when either field has text, because AddUnitAsync fills a blank code from the
        // name and a blank name from the code.
        AddUnitCommand = new RelayCommand(
            async () => await AddUnitAsync(),
            () => !string.IsNullOrWhiteSpace(NewUnitCode) || !string.IsNullOrWhiteSpace(NewUnitName));
        DeactivateUnitCommand = new RelayCommand(
            async () => await SetUnitActiveAsync(false),
            () => SelectedUnit?.IsActive == true);
        ActivateUnitCommand = new RelayCommand(
            async () => await SetUnitActiveAsync(true),
            () => SelectedUnit is { IsActive: false });
        ExportCasClExcelCommand = new RelayCommand(async () => await ExportCasClExcelAsync());
        AddPaymentMethodCommand = new RelayCommand(
            AddPaymentMethod,
            () => !string.IsNullOrWhiteSpace(NewPaymentLabel));
        RemovePaymentMethodCommand = new RelayCommand(
            RemovePaymentMethod,
            () => SelectedPaymentMethod is { IsSystem: false });
        SaveItemFormFieldsCommand = new RelayCommand(SaveItemFormFields);
        ResetItemFormFieldsCommand = new RelayCommand(ResetItemFormFields);
        AddCodeSeriesCommand = new RelayCommand(
            AddCodeSeries,
            () => !string.IsNullOrWhiteSpace(NewSeriesPrefix));
        // Stays disabled for default series and for any series a binding still points at, per
        // CanRemoveSeries.
        RemoveCodeSeriesCommand = new RelayCommand(
            RemoveCodeSeries,
            () => SelectedCodeSeries != null && CanRemoveSeries(SelectedCodeSeries));
        // The owner supplies OpenEdonusum; with none set, the command runs and does nothing.
        OpenEdonusumCommand = new RelayCommand(() => OpenEdonusum?.Invoke());
    }

    public Action? OpenEdonusum { get; set; }

    public ICommand OpenEdonusumCommand { get; }

    public CodeSeriesRowVm? SelectedCodeSeries
    {
        get => _selectedCodeSeries;
        set
        {
            // InvalidateRequerySuggested makes WPF re-run CanExecute, here so
            // RemoveCodeSeriesCommand follows the new selection; the other setters that call it do
            // the same for their commands.
            if (SetField(ref _selectedCodeSeries, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public string NewSeriesLabel
    {
        get => _newSeriesLabel;
        set => SetField(ref _newSeriesLabel, value);
    }

    public string NewSeriesPrefix
    {
        get => _newSeriesPrefix;
        set
        {
            if (SetField(ref _newSeriesPrefix, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Recomputed on each read, so the code raises OnPropertyChanged for it whenever series rows,
    /// their fields or bindings change.
    /// </summary>
    public string ItemCodePreview
    {
        get
        {
            var itemBind = CodeBindingRows.FirstOrDefault(b => b.BindingKey == "item");
            // Uses the series bound to "item"; if that id matches no row (for example a removed
            // series), it falls back to the first row, and with no rows to the fixed "STK000001".
            var row = CodeSeriesRows.FirstOrDefault(s =>
                          string.Equals(s.Id, itemBind?.SelectedSeriesId, StringComparison.OrdinalIgnoreCase))
                      ?? CodeSeriesRows.FirstOrDefault();
            return row?.Preview ?? "STK000001";
        }
    }

    public EdonusumViewModel? Edonusum
    {
        get => _edonusum;
        set => SetField(ref _edonusum, value);
    }

    public string CompanyName
    {
        get => _companyName;
        set => SetField(ref _companyName, value);
    }

    public string ApiHost
    {
        get => _apiHost;
        set => SetField(ref _apiHost, value);
    }

    public string ApiPort
    {
        get => _apiPort;
        set => SetField(ref _apiPort, value);
    }

    public string CurrencyCode
    {
        get => _currencyCode;
        set => SetField(ref _currencyCode, value);
    }

    public bool PricesIncludeVat
    {
        get => _pricesIncludeVat;
        set
        {
            if (SetField(ref _pricesIncludeVat, value)) OnPropertyChanged(nameof(PricesExcludeVat));
        }
    }

    /// <summary>
    /// Radio-button partner of PricesIncludeVat: setting true clears PricesIncludeVat, whose setter
    /// raises the change for both, while false is ignored since checking the other button already
    /// handles it.
    /// </summary>
    public bool PricesExcludeVat
    {
        get => !PricesIncludeVat;
        set
        {
            if (value) PricesIncludeVat = false;
        }
    }

    public string ScaleBarcodePrefixes
    {
        get => _scaleBarcodePrefixes;
        set => SetField(ref _scaleBarcodePrefixes, value);
    }

    public string ScaleBarcodeMode
    {
        get => _scaleBarcodeMode;
        set => SetField(ref _scaleBarcodeMode, value);
    }

    public bool DensityCompact
    {
        get => _densityCompact;
        set
        {
            // Acts only when the value actually changes to true; it then notifies the partner
            // property and persists "compact" at once, with no save command needed.
            if (!SetField(ref _densityCompact, value) || !value) return;
            OnPropertyChanged(nameof(DensityComfortable));
            UiPrefsService.SetDensity("compact");
        }
    }

    public bool DensityComfortable
    {
        get => !_densityCompact;
        // Setting false is ignored; setting true flips the shared field to false, notifies both
        // radio properties and persists "comfortable".
        set
        {
            if (!value) return;
            if (!SetField(ref _densityCompact, false)) return;
            OnPropertyChanged(nameof(DensityCompact));
            OnPropertyChanged(nameof(DensityComfortable));
            UiPrefsService.SetDensity("comfortable");
        }
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string NewUnitCode
    {
        get => _newUnitCode;
        set
        {
            if (SetField(ref _newUnitCode, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string NewUnitName
    {
        get => _newUnitName;
        set
        {
            if (SetField(ref _newUnitName, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string NewUnitKind
    {
        get => _newUnitKind;
        set => SetField(ref _newUnitKind, value);
    }

    public string NewUnitDecimals
    {
        get => _newUnitDecimals;
        set => SetField(ref _newUnitDecimals, value);
    }

    public UnitDefinitionDto? SelectedUnit
    {
        get => _selectedUnit;
        set
        {
            if (SetField(ref _selectedUnit, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand AddUnitCommand { get; }
    public ICommand DeactivateUnitCommand { get; }
    public ICommand ActivateUnitCommand { get; }
    public ICommand ExportCasClExcelCommand { get; }
    public ICommand AddPaymentMethodCommand { get; }
    public ICommand RemovePaymentMethodCommand { get; }
    public ICommand SaveItemFormFieldsCommand { get; }
    public ICommand ResetItemFormFieldsCommand { get; }
    public ICommand AddCodeSeriesCommand { get; }
    public ICommand RemoveCodeSeriesCommand { get; }

    public string NewPaymentLabel
    {
        get => _newPaymentLabel;
        set
        {
            if (SetField(ref _newPaymentLabel, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string NewPaymentKind
    {
        get => _newPaymentKind;
        set => SetField(ref _newPaymentKind, value);
    }

    public PaymentMethodRowVm? SelectedPaymentMethod
    {
        get => _selectedPaymentMethod;
        set
        {
            if (SetField(ref _selectedPaymentMethod, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Reloads the stored settings first, so fields this screen doesn't edit, such as the token,
    /// are written back unchanged.
    /// </summary>
    private void SaveLocalSettings()
    {
        var current = SettingsService.Load();
        // A port that doesn't parse or isn't positive falls back to the default, so "abc" or "0"
        // both save DefaultPort.
        var port = int.TryParse(ApiPort, out var p) && p > 0 ? p : ClientNetworkHelper.DefaultPort;
        current.ApiBaseUrl = ClientNetworkHelper.BuildBaseUrl(ApiHost, port);
        current.CurrencyCode = string.IsNullOrWhiteSpace(CurrencyCode) ? "TRY" : CurrencyCode;
        current.PricesIncludeVat = PricesIncludeVat;
        SettingsService.Save(current);
        // Reconfiguring the client here means the company update that SaveAllAsync sends next
        // already goes to the new address.
        _api.Configure(current.ApiBaseUrl, current.Token);
    }

    private async Task SaveAllAsync()
    {
        try
        {
            // Local settings are written before the API call, so they stay saved even if the
            // company update below fails.
            SaveLocalSettings();
            // Each Merge builds on the previous result: scale fields, then payment methods with
            // 1-based order (the first row gets 1), then code series.
            var settingsPayload = CompanyScaleSettings.Merge(_companySettings, ScaleBarcodePrefixes, ScaleBarcodeMode);
            settingsPayload = CompanyPaymentMethods.Merge(
                settingsPayload,
                PaymentMethods.Select((m, i) => m.ToOption(i + 1)));
            settingsPayload = CompanyCodeSeriesSettings.Merge(settingsPayload, BuildCodeSeriesState());
            var updated = await _api.UpdateCurrentCompanyAsync(new CompanyUpdateRequest
            {
                Settings = settingsPayload
            });
            // The server's reply becomes the new merge base, and every list is rebuilt from it, so
            // the screen shows what was actually stored.
            _companySettings = updated.Settings;
            var scale = CompanyScaleSettings.Parse(updated.Settings);
            ScaleBarcodePrefixes = scale.Prefixes;
            ScaleBarcodeMode = scale.Mode;
            ApplyCodeSeriesState(CompanyCodeSeriesSettings.Parse(updated.Settings));
            ReplacePaymentMethods(CompanyPaymentMethods.Parse(updated.Settings));
            // Only enabled payment methods are counted in the status.
            Status =
                $"Kaydedildi · API + terazi + kod serileri + ödeme yöntemleri ({PaymentMethods.Count(m => m.Enabled)} aktif)";
            OnPropertyChanged(nameof(ItemCodePreview));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private async Task ExportCasClExcelAsync()
    {
        try
        {
            Status = "CAS CL Excel hazırlanıyor…";
            // A null path from the export is reported as cancelled rather than as an error.
            var path = await new ImportExportService(_api).ExportCasClPluAsync();
            Status = path != null ? $"CAS CL Excel kaydedildi: {path}" : "İptal edildi";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            // The company is read before units; if the units call throws, the company fields
            // already applied stay and Status shows the error.
            var company = await _api.GetCurrentCompanyAsync();
            CompanyName = company.Name;
            _companySettings = company.Settings;
            var scale = CompanyScaleSettings.Parse(company.Settings);
            ScaleBarcodePrefixes = scale.Prefixes;
            ScaleBarcodeMode = scale.Mode;
            ApplyCodeSeriesState(CompanyCodeSeriesSettings.Parse(company.Settings));
            ReplacePaymentMethods(CompanyPaymentMethods.Parse(company.Settings));
            // Inactive units are listed too, so that they can be activated again.
            var units = await _api.GetUnitsAsync(includeInactive: true);
            // The existing collection is cleared and refilled, not replaced, so bindings to Units
            // keep working.
            Units.Clear();
            foreach (var u in units)
                Units.Add(u);
            Status = "Şirket ve birimler yüklendi";
            OnPropertyChanged(nameof(ItemCodePreview));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private async Task AddUnitAsync()
    {
        try
        {
            // Code and name fall back to each other: code "" with name "Koli" sends code "Koli"
            // and name "Koli".
            var code = string.IsNullOrWhiteSpace(NewUnitCode) ? NewUnitName : NewUnitCode;
            var name = string.IsNullOrWhiteSpace(NewUnitName) ? code : NewUnitName;
            // A decimals value that doesn't parse leaves dec at 0, which is then sent.
            _ = int.TryParse(NewUnitDecimals, out var dec);
            var created = await _api.CreateUnitAsync(new UnitDefinitionRequest
            {
                Code = code.Trim(),
                Name = name.Trim(),
                Kind = NewUnitKind,
                Decimals = dec,
                IsActive = true
            });
            Units.Add(created);
            // Inputs are reset only after the server accepts the unit; on failure they stay for
            // correction.
            NewUnitCode = "";
            NewUnitName = "";
            NewUnitKind = "PIECE";
            NewUnitDecimals = "0";
            Status = "Birim eklendi: " + created.Name;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Sends the unit's current code, name, kind and decimals unchanged with only IsActive altered.
    /// </summary>
    private async Task SetUnitActiveAsync(bool active)
    {
        if (SelectedUnit == null) return;
        try
        {
            var updated = await _api.UpdateUnitAsync(SelectedUnit.Id, new UnitDefinitionRequest
            {
                Code = SelectedUnit.Code,
                Name = SelectedUnit.Name,
                Kind = SelectedUnit.Kind,
                Decimals = SelectedUnit.Decimals,
                IsActive = active
            });
            // The index is looked up with the old instance before SelectedUnit is reassigned;
            // reversing the order would find nothing and leave the stale row in the list.
            var index = Units.IndexOf(SelectedUnit);
            if (index >= 0) Units[index] = updated;
            // Reassigning the selection requeries commands, so Activate and Deactivate switch
            // enablement for the new state.
            SelectedUnit = updated;
            Status = active ? updated.Name + " aktif" : updated.Name + " pasifleştirildi";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private void ReplacePaymentMethods(IEnumerable<PosPaymentMethodOption> items)
    {
        PaymentMethods.Clear();
        foreach (var item in items)
            PaymentMethods.Add(PaymentMethodRowVm.From(item));
        // Selects the first method, or null when the list is empty.
        SelectedPaymentMethod = PaymentMethods.FirstOrDefault();
    }

    private void AddPaymentMethod()
    {
        var label = NewPaymentLabel.Trim();
        if (label.Length == 0) return;
        // Codes are kept unique case-insensitively by suffixing a counter: if "nakit" exists,
        // "nakit2" is tried, then "nakit3", and so on.
        var code = CompanyPaymentMethods.SlugFromLabel(label);
        var n = 2;
        var baseCode = code;
        while (PaymentMethods.Any(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)))
            code = $"{baseCode}{n++}";

        // The row exists only in memory until SaveAllAsync sends it, hence the reminder in the
        // status.
        PaymentMethods.Add(new PaymentMethodRowVm
        {
            Code = code,
            Label = label,
            FiscalKind = string.IsNullOrWhiteSpace(NewPaymentKind) ? "CASH" : NewPaymentKind,
            Enabled = true,
            IsSystem = false
        });
        SelectedPaymentMethod = PaymentMethods.Last();
        NewPaymentLabel = "";
        Status = $"Yöntem eklendi: {label} ({code}) — kaydetmeyi unutmayın";
        CommandManager.InvalidateRequerySuggested();
    }

    private void RemovePaymentMethod()
    {
        // Rechecked here so a system method is never removed even if the command's CanExecute is
        // stale.
        if (SelectedPaymentMethod is not { IsSystem: false } sel) return;
        PaymentMethods.Remove(sel);
        SelectedPaymentMethod = PaymentMethods.FirstOrDefault();
        Status = "Yöntem listeden çıkarıldı — kaydetmeyi unutmayın";
        CommandManager.InvalidateRequerySuggested();
    }

    private void LoadItemFormFieldOptions()
    {
        ItemFormFields.Clear();
        foreach (var (key, label, requiresWeight) in ItemFormFieldCatalog.All)
        {
            // Fields that need weight cannot be toggled by the user; the rest read their
            // visibility from per-PC preferences.
            ItemFormFields.Add(new ItemFormFieldOptionVm
            {
                Key = key,
                Label = label,
                CanToggle = !requiresWeight,
                Visible = UiPrefsService.IsItemFormFieldVisible(key)
            });
        }
    }

    private void SaveItemFormFields()
    {
        // Non-toggleable fields are always saved as visible, whatever their checkbox holds.
        UiPrefsService.SaveItemFormFields(
            ItemFormFields.ToDictionary(
                f => f.Key,
                f => f.CanToggle ? f.Visible : true,
                StringComparer.OrdinalIgnoreCase));
        Status = "Ürün formu alan tercihleri kaydedildi (bu PC)";
    }

    private void ResetItemFormFields()
    {
        // Saving an empty map and then reloading shows each field as IsItemFormFieldVisible
        // reports it with no stored preference.
        UiPrefsService.SaveItemFormFields(
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
        LoadItemFormFieldOptions();
        Status = "Ürün formu alanları varsayılana sıfırlandı";
    }

    /// <summary>
    /// Rebuilds both grids from a parsed state; Pad and Next become strings for editing and are
    /// parsed back in BuildCodeSeriesState.
    /// </summary>
    private void ApplyCodeSeriesState(CodeSeriesState state)
    {
        CodeSeriesRows.Clear();
        foreach (var se in state.Series)
        {
            var row = new CodeSeriesRowVm
            {
                Id = se.Id,
                Label = se.Label,
                Prefix = se.Prefix,
                Pad = se.Pad.ToString(),
                Next = se.Next.ToString()
            };
            // Edits to a row's fields refresh the preview through its Changed event.
            row.Changed += () => OnPropertyChanged(nameof(ItemCodePreview));
            CodeSeriesRows.Add(row);
        }

        CodeBindingRows.Clear();
        foreach (var key in CompanyCodeSeriesSettings.BindingKeys)
        {
            // A binding key missing from the state falls back to series id "stk".
            var sid = state.Bindings.TryGetValue(key, out var v) ? v : "stk";
            // Every binding row shares the same CodeSeriesRows instance as its options, so added
            // or removed series appear in all pickers.
            CodeBindingRows.Add(new CodeBindingRowVm
            {
                BindingKey = key,
                BindingLabel = CompanyCodeSeriesSettings.BindingLabel(key),
                SelectedSeriesId = sid,
                SeriesOptions = CodeSeriesRows
            });
        }

        // Picking another series for a binding changes the preview as well.
        foreach (var b in CodeBindingRows)
            b.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ItemCodePreview));
        // Selects the first series, or null when there are none.
        SelectedCodeSeries = CodeSeriesRows.FirstOrDefault();
        OnPropertyChanged(nameof(ItemCodePreview));
    }

    /// <summary>
    /// Inverse of ApplyCodeSeriesState: Pad that doesn't parse becomes 6 and Next becomes 1, so Pad
    /// "abc" is sent as 6.
    /// </summary>
    private CodeSeriesState BuildCodeSeriesState() =>
        new()
        {
            Series = CodeSeriesRows.Select(r => new CodeSeriesEntry
            {
                Id = r.Id,
                Label = r.Label,
                Prefix = r.Prefix,
                Pad = int.TryParse(r.Pad, out var pad) ? pad : 6,
                Next = int.TryParse(r.Next, out var next) ? next : 1
            }).ToList(),
            Bindings = CodeBindingRows.ToDictionary(
                b => b.BindingKey, b => b.SelectedSeriesId, StringComparer.OrdinalIgnoreCase)
        };

    /// <summary>
    /// Default series can never be removed, and any other series can't be removed while a binding
    /// still selects it; it must be unbound first.
    /// </summary>
    private bool CanRemoveSeries(CodeSeriesRowVm row)
    {
        if (CompanyCodeSeriesSettings.Defaults.Any(d =>
                string.Equals(d.Id, row.Id, StringComparison.OrdinalIgnoreCase)))
            return false;
        return !CodeBindingRows.Any(b =>
            string.Equals(b.SelectedSeriesId, row.Id, StringComparison.OrdinalIgnoreCase));
    }

    private void AddCodeSeries()
    {
        var prefix = NewSeriesPrefix.Trim().ToUpperInvariant();
        if (prefix.Length == 0) return;
        // The id is the first eight letters or digits of the prefix in lower case: "AB-12" gives
        // "ab12".
        var id = new string(prefix.Where(char.IsLetterOrDigit).Take(8).ToArray()).ToLowerInvariant();
        // A prefix with no letters or digits, such as "--", gets "s" plus six hex characters from
        // a new GUID.
        if (string.IsNullOrWhiteSpace(id)) id = "s" + Guid.NewGuid().ToString("N")[..6];
        // On a clash the current row count is appended, so "ab12" with three rows becomes "ab123";
        // this is one attempt, not a loop.
        if (CodeSeriesRows.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)))
            id += CodeSeriesRows.Count;

        // Pad "6" and Next "1" match the fallbacks used when the row is saved.
        var row = new CodeSeriesRowVm
        {
            Id = id,
            Label = string.IsNullOrWhiteSpace(NewSeriesLabel) ? prefix : NewSeriesLabel.Trim(),
            Prefix = prefix,
            Pad = "6",
            Next = "1"
        };
        row.Changed += () => OnPropertyChanged(nameof(ItemCodePreview));
        CodeSeriesRows.Add(row);
        // Binding rows are told their options changed so their pickers refresh after the add.
        foreach (var b in CodeBindingRows)
            b.NotifySeriesOptionsChanged();
        SelectedCodeSeries = row;
        NewSeriesLabel = "";
        NewSeriesPrefix = "";
        Status = "Seri eklendi: " + prefix + " — kaydetmeyi unutmayın";
        OnPropertyChanged(nameof(ItemCodePreview));
    }

    /// <summary>
    /// The same removability check as the command's CanExecute guards direct calls; the change is
    /// only local until saved.
    /// </summary>
    private void RemoveCodeSeries()
    {
        if (SelectedCodeSeries == null || !CanRemoveSeries(SelectedCodeSeries)) return;
        CodeSeriesRows.Remove(SelectedCodeSeries);
        SelectedCodeSeries = CodeSeriesRows.FirstOrDefault();
        foreach (var b in CodeBindingRows)
            b.NotifySeriesOptionsChanged();
        Status = "Seri silindi — kaydetmeyi unutmayın";
        OnPropertyChanged(nameof(ItemCodePreview));
    }
}
