/*
 * Holds the editable state of the POS settings screen. The constructor loads persisted settings
 * into bindable properties and replaces missing or out-of-range values. Save writes the values
 * back with further clamping and defaults, reconfigures the shared ApiClient and the
 * ScaleReaderService singleton, and then invokes the optional callbacks. TestApiAsync probes the
 * entered address without persisting it, while TestScale persists the scale fields before it
 * reconnects the shared reader. All three commands are disabled while Busy is set, and every
 * outcome is reported through Status.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using BridaVex.Shared.Services;
using BridaVex.Shared.Services.Scales;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Pos.ViewModels;

public sealed class PosSettingsViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    /// <summary>
    /// Both callbacks are invoked after every Save, whatever fields changed, and are skipped when
    /// null.
    /// </summary>
    private readonly Action? _onScaleSettingsSaved;
    private readonly Action? _onUiSettingsSaved;
    /// <summary>
    /// LoadFromSettings in the constructor replaces most of these initial values, so the fallbacks
    /// that take effect for an empty or invalid store are the ones in LoadFromSettings and Save.
    /// </summary>
    private bool _scaleEnabled;
    private bool _busy;
    private string _apiHost = "127.0.0.1";
    private string _apiPort = "3842";
    private string _currencyCode = "TRY";
    private bool _pricesIncludeVat = true;
    private string _scalePortName = "COM1";
    private int _scaleBaudRate = 9600;
    private string _scaleDriverId = "generic";
    private bool _scalePollEnabled = true;
    private int _scalePollIntervalMs = 250;
    private bool _scaleAutoAdd = true;
    private string _buttonSize = "M";
    private string _touchDensity = "M";
    private double _groupPanelHeight = 160;
    private bool _allowNegativeStock = true;
    private string _status = "";
    private string _labelOutputMode = "gdi";
    private int _labelCopies = 1;
    private string _labelRawHost = "";
    private int _labelRawPort = 9100;
    private string _labelPrinterName = "";
    private bool _autoPrintCustomerReceipt = true;

    public PosSettingsViewModel(ApiClient api, Action? onScaleSettingsSaved = null, Action? onUiSettingsSaved = null)
    {
        _api = api;
        _onScaleSettingsSaved = onScaleSettingsSaved;
        _onUiSettingsSaved = onUiSettingsSaved;
        // The port list is taken once, when the view model is built; EnsureSavedPortVisible may
        // later append the saved port so the selection can still show it.
        AvailablePorts = new ObservableCollection<string>(ScaleReaderService.AvailablePorts());
        LoadFromSettings();
        SaveCommand = new RelayCommand(Save, () => !Busy);
        TestScaleCommand = new RelayCommand(TestScale, () => !Busy);
        // TestApiAsync catches its own exceptions, so this lambda does not let a failed probe
        // escape.
        TestApiCommand = new RelayCommand(async () => await TestApiAsync(), () => !Busy);
    }

    public ObservableCollection<string> AvailablePorts { get; }
    public ObservableCollection<ScaleDriverDescriptor> ScaleDriverOptions { get; } = new(ScaleDriverRegistry.All);

    public IReadOnlyList<string> CurrencyOptions { get; } = ["TRY", "USD", "EUR", "GBP"];
    public IReadOnlyList<int> BaudOptions { get; } = [4800, 9600, 19200, 38400];
    public IReadOnlyList<string> SizeOptions { get; } = ["XS", "S", "M", "L"];
    /// <summary>
    /// These entries match the presets in NearestGroupHeight, so a loaded height always equals one
    /// of the options.
    /// </summary>
    public IReadOnlyList<double> GroupHeightOptions { get; } = [88, 120, 160, 200];
    public IReadOnlyList<string> LabelOutputModeOptions { get; } = ["gdi", "zpl", "tspl", "file-zpl", "file-tspl"];

    public ICommand SaveCommand { get; }
    public ICommand TestScaleCommand { get; }
    public ICommand TestApiCommand { get; }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Forces WPF to re-query CanExecute, so the three buttons are disabled or re-enabled
            // as soon as Busy flips instead of waiting for the next input event.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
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
            if (SetField(ref _pricesIncludeVat, value))
            {
                // PricesExcludeVat is derived from this field, so its change must be raised here
                // for bindings to that property to update.
                OnPropertyChanged(nameof(PricesExcludeVat));
            }
        }
    }

    public bool PricesExcludeVat
    {
        get => !PricesIncludeVat;
        set
        {
            // Only a true write is acted on. When a radio button is unchecked, its binding writes
            // false, and that write is ignored here, so the opposite button's true write decides
            // the state.
            if (value)
            {
                PricesIncludeVat = false;
            }
        }
    }

    public bool ScaleEnabled
    {
        get => _scaleEnabled;
        set => SetField(ref _scaleEnabled, value);
    }

    public string ScaleDriverId
    {
        get => _scaleDriverId;
        set
        {
            // The value is normalized before the comparison, so a value that normalizes to the
            // current id raises no change and leaves the description alone.
            if (SetField(ref _scaleDriverId, ScaleDriverRegistry.Normalize(value)))
                OnPropertyChanged(nameof(SelectedScaleDriverDescription));
        }
    }

    public string ScalePortName
    {
        get => _scalePortName;
        set => SetField(ref _scalePortName, value);
    }

    public int ScaleBaudRate
    {
        get => _scaleBaudRate;
        set => SetField(ref _scaleBaudRate, value);
    }

    public bool ScalePollEnabled
    {
        get => _scalePollEnabled;
        set => SetField(ref _scalePollEnabled, value);
    }

    public int ScalePollIntervalMs
    {
        get => _scalePollIntervalMs;
        set => SetField(ref _scalePollIntervalMs, value);
    }

    public bool ScaleAutoAdd
    {
        get => _scaleAutoAdd;
        set => SetField(ref _scaleAutoAdd, value);
    }

    public string LabelOutputMode
    {
        get => _labelOutputMode;
        set => SetField(ref _labelOutputMode, value);
    }

    public int LabelCopies
    {
        get => _labelCopies;
        set => SetField(ref _labelCopies, value);
    }

    public string LabelRawHost
    {
        get => _labelRawHost;
        set => SetField(ref _labelRawHost, value);
    }

    public int LabelRawPort
    {
        get => _labelRawPort;
        set => SetField(ref _labelRawPort, value);
    }

    public string LabelPrinterName
    {
        get => _labelPrinterName;
        set => SetField(ref _labelPrinterName, value);
    }

    public bool AutoPrintCustomerReceipt
    {
        get => _autoPrintCustomerReceipt;
        set => SetField(ref _autoPrintCustomerReceipt, value);
    }

    /// <summary>This is computed from ScaleDriverId, which raises its change.</summary>
    public string SelectedScaleDriverDescription =>
        ScaleDriverRegistry.GetDescriptor(ScaleDriverId).Description;

    public string ButtonSize
    {
        get => _buttonSize;
        set => SetField(ref _buttonSize, value);
    }

    public string TouchDensity
    {
        get => _touchDensity;
        set => SetField(ref _touchDensity, value);
    }

    public double GroupPanelHeight
    {
        get => _groupPanelHeight;
        set => SetField(ref _groupPanelHeight, value);
    }

    public bool AllowNegativeStock
    {
        get => _allowNegativeStock;
        set => SetField(ref _allowNegativeStock, value);
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    private void LoadFromSettings()
    {
        var settings = SettingsService.Load();
        // The stored base URL is split into two text fields; Save joins them again with
        // BuildBaseUrl.
        var (host, port) = ClientNetworkHelper.ParseBaseUrl(settings.ApiBaseUrl);
        ApiHost = host;
        ApiPort = port.ToString();
        CurrencyCode = settings.CurrencyCode;
        PricesIncludeVat = settings.PricesIncludeVat;
        ScaleEnabled = settings.ScaleEnabled;
        ScaleDriverId = ScaleDriverRegistry.Normalize(settings.ScaleDriverId);
        // A blank stored port is shown as empty here, although Save writes "COM1" for a blank
        // port.
        ScalePortName = string.IsNullOrWhiteSpace(settings.ScalePortName) ? "" : settings.ScalePortName;
        // Non-positive stored numbers fall back to defaults; for example, a stored baud rate of 0
        // is shown as 9600.
        ScaleBaudRate = settings.ScaleBaudRate > 0 ? settings.ScaleBaudRate : 9600;
        ScalePollEnabled = settings.ScalePollEnabled;
        ScalePollIntervalMs = settings.ScalePollIntervalMs > 0 ? settings.ScalePollIntervalMs : 250;
        ScaleAutoAdd = settings.ScaleAutoAdd;
        LabelOutputMode = string.IsNullOrWhiteSpace(settings.LabelOutputMode) ? "gdi" : settings.LabelOutputMode;
        LabelCopies = settings.LabelCopies <= 0 ? 1 : settings.LabelCopies;
        LabelRawHost = settings.LabelRawHost ?? "";
        LabelRawPort = settings.LabelRawPort > 0 ? settings.LabelRawPort : 9100;
        LabelPrinterName = settings.LabelPrinterName ?? "";
        AutoPrintCustomerReceipt = settings.AutoPrintCustomerReceipt;
        // Must run after ScalePortName is assigned, since it reads that property.
        EnsureSavedPortVisible();
        AllowNegativeStock = settings.AllowNegativeStock;
        TouchDensity = NormalizeSize(settings.PosTouchDensity);
        // Only width and height are stored, so the size is inferred from them. For example,
        // 124×92, the "M" pair from SizeToDims, is above 96/72 and 116/86 and below 140/104, so it
        // maps back to "M".
        ButtonSize = InferButtonSize(settings.PosQuickButtonWidth, settings.PosQuickButtonHeight);
        // Snaps any stored height to a preset. For example, 140 is 20 away from both 120 and 160;
        // OrderBy is stable, so the earlier preset, 120, wins the tie.
        GroupPanelHeight = NearestGroupHeight(settings.PosGroupPanelHeight);
    }

    private void EnsureSavedPortVisible()
    {
        if (string.IsNullOrWhiteSpace(ScalePortName))
            return;
        if (!AvailablePorts.Contains(ScalePortName))
            AvailablePorts.Add(ScalePortName);
    }

    /// <summary>
    /// Any other value, including null, becomes "M".
    /// </summary>
    private static string NormalizeSize(string v) =>
        v is "XS" or "S" or "L" ? v : "M";

    private static double NearestGroupHeight(double h)
    {
        double[] presets = [88, 120, 160, 200];
        return presets.OrderBy(o => Math.Abs(o - h)).First();
    }

    private static string InferButtonSize(double w, double h)
    {
        // The checks run in order and either dimension can trigger them, so the smaller side
        // decides: a 150×70 button is "XS". Each SizeToDims pair maps back to its own size.
        if (w <= 96 || h <= 72) return "XS";
        if (w <= 116 || h <= 86) return "S";
        if (w >= 140 || h >= 104) return "L";
        return "M";
    }

    private static (double W, double H) SizeToDims(string size) =>
        size switch
        {
            "XS" => (92, 68),
            "S" => (108, 80),
            "L" => (148, 110),
            _ => (124, 92)
        };

    private void Save()
    {
        // The current settings are loaded and only the fields this screen edits are overwritten,
        // so other values, such as Token, are kept.
        var settings = SettingsService.Load();
        // Text that is not a number, or a port that is zero or negative, falls back to
        // DefaultPort; for example, "abc" or "0".
        var port = int.TryParse(ApiPort, out var p) && p > 0 ? p : ClientNetworkHelper.DefaultPort;
        settings.ApiBaseUrl = ClientNetworkHelper.BuildBaseUrl(ApiHost, port);
        settings.CurrencyCode = string.IsNullOrWhiteSpace(CurrencyCode) ? "TRY" : CurrencyCode;
        settings.PricesIncludeVat = PricesIncludeVat;
        settings.ScaleEnabled = ScaleEnabled;
        settings.ScaleDriverId = ScaleDriverRegistry.Normalize(ScaleDriverId);
        settings.ScalePortName = string.IsNullOrWhiteSpace(ScalePortName) ? "COM1" : ScalePortName.Trim();
        settings.ScaleBaudRate = ScaleBaudRate;
        settings.ScalePollEnabled = ScalePollEnabled;
        // For example, 50 is stored as 100 and 5000 as 2000; the property on screen keeps the
        // unclamped value until the screen is reloaded.
        settings.ScalePollIntervalMs = Math.Clamp(ScalePollIntervalMs, 100, 2000);
        settings.ScaleAutoAdd = ScaleAutoAdd;
        settings.LabelOutputMode = string.IsNullOrWhiteSpace(LabelOutputMode) ? "gdi" : LabelOutputMode.Trim();
        settings.LabelCopies = Math.Clamp(LabelCopies, 1, 500);
        // Blank host and printer names are stored as null; LoadFromSettings turns null back into
        // "".
        settings.LabelRawHost = string.IsNullOrWhiteSpace(LabelRawHost) ? null : LabelRawHost.Trim();
        settings.LabelRawPort = LabelRawPort > 0 ? LabelRawPort : 9100;
        settings.LabelPrinterName = string.IsNullOrWhiteSpace(LabelPrinterName) ? null : LabelPrinterName.Trim();
        settings.AutoPrintCustomerReceipt = AutoPrintCustomerReceipt;
        settings.AllowNegativeStock = AllowNegativeStock;
        settings.PosTouchDensity = NormalizeSize(TouchDensity);
        settings.PosGroupPanelHeight = GroupPanelHeight;
        // The size name is not persisted; only its width and height are.
        var (w, h) = SizeToDims(NormalizeSize(ButtonSize));
        settings.PosQuickButtonWidth = w;
        settings.PosQuickButtonHeight = h;
        SettingsService.Save(settings);
        // The shared client takes the rebuilt URL and keeps the token carried over from the loaded
        // settings.
        _api.Configure(settings.ApiBaseUrl, settings.Token);
        ScaleReaderService.Instance.ReloadSettings();
        if (settings.ScaleEnabled)
            _ = ScaleReaderService.Instance.ReconnectAsync();
        _onScaleSettingsSaved?.Invoke();
        _onUiSettingsSaved?.Invoke();
        // ScaleEnabled was just copied into settings, so this branch matches what was stored.
        Status = ScaleEnabled
            ? $"Kaydedildi · API {settings.ApiBaseUrl} · terazi {ScaleDriverRegistry.GetDescriptor(settings.ScaleDriverId).DisplayName} @ {settings.ScalePortName}"
            : $"Kaydedildi · API {settings.ApiBaseUrl} · tuş {ButtonSize}";
    }

    private async Task TestApiAsync()
    {
        Busy = true;
        try
        {
            var port = int.TryParse(ApiPort, out var p) && p > 0 ? p : ClientNetworkHelper.DefaultPort;
            var url = ClientNetworkHelper.BuildBaseUrl(ApiHost, port);
            // A separate client is used so that probing an unsaved address leaves the shared _api
            // unchanged; the using declaration disposes it when the method ends.
            using var probe = new ApiClient();
            probe.Configure(url, null);
            var health = await probe.HealthAsync();
            // When the health response has no database status, it is derived from Ok.
            var dbState = health.DatabaseStatus ?? (health.Ok ? "up" : "down");
            Status = health.Ok
                ? $"API OK · {url} · DB: {dbState}"
                : $"API yanıt verdi ama sağlıksız · {url} · DB: {dbState}{(string.IsNullOrWhiteSpace(health.DatabaseError) ? "" : " · " + health.DatabaseError)}";
        }
        catch (Exception ex)
        {
            // Any failure, including an unreachable host, ends up as a status message; finally
            // still clears Busy.
            Status = $"Bağlantı başarısız: {ex.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// As an async void method it cannot be awaited by its caller; the catch-all block is what
    /// stops exceptions from escaping it.
    /// </summary>
    private async void TestScale()
    {
        if (string.IsNullOrWhiteSpace(ScalePortName))
        {
            Status = "COM port seçin";
            return;
        }

        Busy = true;
        try
        {
            // The test writes the scale fields to the stored settings and forces ScaleEnabled to
            // true, so running a test changes the persisted scale setup even without Save.
            var settings = SettingsService.Load();
            settings.ScaleEnabled = true;
            settings.ScaleDriverId = ScaleDriverRegistry.Normalize(ScaleDriverId);
            settings.ScalePortName = ScalePortName.Trim();
            settings.ScaleBaudRate = ScaleBaudRate > 0 ? ScaleBaudRate : 9600;
            settings.ScalePollEnabled = ScalePollEnabled;
            settings.ScalePollIntervalMs = Math.Clamp(ScalePollIntervalMs, 100, 2000);
            settings.ScaleAutoAdd = ScaleAutoAdd;
            SettingsService.Save(settings);

            var portName = ScalePortName;
            var baud = settings.ScaleBaudRate;
            var driverName = ScaleDriverRegistry.GetDescriptor(settings.ScaleDriverId).DisplayName;
            var scale = ScaleReaderService.Instance;
            // The reconnect and the wait run on the thread pool. The tuple holds whether the scale
            // is connected, the weight, whether it is stable, and an error message.
            var result = await Task.Run(async () =>
            {
                scale.ReloadSettings();
                var ok = await scale.ReconnectAsync();
                // A failed reconnect still counts as connected when the reader already reports a
                // positive weight.
                if (!ok && scale.CurrentWeight <= 0)
                    return (false, 0d, false, scale.LastError ?? "bilinmiyor");

                // Waits two seconds so the reader can receive readings before the weight and
                // stability are sampled.
                await Task.Delay(2000);
                return (true, scale.CurrentWeight, scale.IsStable, (string?)null);
            });

            var connected = result.Item1;
            var weight = result.Item2;
            var stable = result.Item3;
            var err = result.Item4;

            if (!connected)
            {
                Status = $"Bağlantı hatası: {err ?? "bilinmiyor"}";
                return;
            }

            var stateLabel = stable ? "stabil" : "tartılıyor";
            // A connection with zero weight means the port opened but no reading arrived. Weight
            // is shown with three decimals in the current culture; for example, 1.25 shows as
            // "1.250" in en-US.
            Status = weight > 0
                ? $"{driverName} · {portName} @ {baud} · {weight.ToString("N3", CultureInfo.CurrentCulture)} kg ({stateLabel})"
                : $"Port açıldı, tartım gelmedi · {driverName} · {portName}";
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; finally still clears Busy.
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
