/*
 * Drives the licensing panel. It exposes license state read from a shared state service and
 * refreshes that state through a local license API. It also runs activation and demo registration,
 * first against the local API and then through CloudLicenseActivator when the local result is
 * missing or unsuccessful. Each async operation holds Busy for its duration, then refreshes the
 * state service and re-raises notifications for the derived properties. It rebuilds a catalog of
 * module rows grouped by category. StateChanged from the state service triggers the same
 * notifications and rebuild. The status text also drives the error flag: its setter infers
 * StatusIsError from keywords, and later assignments by callers can override it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BridaVex.Licensing.Models;
using BridaVex.Licensing.Services;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Licensing.ViewModels;

public sealed class LicensePanelViewModel : ViewModelBase
{
    private readonly LicenseApiClient _api;
    private readonly LicenseStateService _state;
    /// <summary>
    /// When true the panel is in page mode: it is shown permanently and cannot be toggled.
    /// </summary>
    private readonly bool _alwaysVisible;

    private bool _showPanel;
    private bool _pinRequired;
    private bool _showPinField;
    private string _pin = "";
    private string _licenseKey = "";
    private string _demoEmail = "";
    private string _demoPhone = "";
    private string _demoCompany = "";
    private string _statusMessage = "";
    private bool _busy;
    private bool _statusIsError;

    public ObservableCollection<LicenseModuleRow> ModuleRows { get; } = new();
    public ObservableCollection<LicenseModuleGroup> ModuleGroups { get; } = new();

    public LicensePanelViewModel(LicenseApiClient api, LicenseStateService state,
        bool alwaysVisible = false, bool showPinInServiceMode = false)
    {
        _api = api;
        _state = state;
        _alwaysVisible = alwaysVisible;
        // The PIN box can be forced visible here; otherwise it appears only once the server
        // reports that a PIN is required.
        _showPinField = showPinInServiceMode;
        // The backing field is set directly because the ShowPanel setter ignores every write while
        // _alwaysVisible is true.
        if (_alwaysVisible) _showPanel = true;

        TogglePanelCommand = new RelayCommand(() =>
        {
            // In page mode the ShowPanel setter returns early, so this toggle leaves the panel
            // unchanged.
            ShowPanel = !ShowPanel;
            OnPropertyChanged(nameof(IsPanelVisible));
        });
        ActivateCommand = new RelayCommand(async () => await ActivateAsync(), () => !Busy);
        // The demo button is enabled only while nothing is running and no core license is active.
        StartDemoCommand = new RelayCommand(async () => await StartDemoAsync(), () => !Busy && !CoreActive);
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(), () => !Busy);
        OpenShopSeatsCommand = new RelayCommand(() =>
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler instead of
                // treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ShopSeatsUrl)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // This text contains none of the error keywords checked by the StatusMessage
                // setter, so StatusIsError is not raised for it.
                StatusMessage = "Mağaza açılamadı: " + ShopSeatsUrl;
            }
        });

        // Whenever the state service reports a change, every derived property is re-announced, the
        // module rows are rebuilt and WPF is asked to re-query command enablement, since
        // StartDemoCommand depends on CoreActive.
        _state.StateChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ModuleSummary));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(CoreActive));
            OnPropertyChanged(nameof(ShowDemoSection));
            OnPropertyChanged(nameof(IsDemo));
            OnPropertyChanged(nameof(HardwareId));
            OnPropertyChanged(nameof(HardwareIdDisplay));
            OnPropertyChanged(nameof(CloudUrl));
            OnPropertyChanged(nameof(SeatSummary));
            OnPropertyChanged(nameof(ShopSeatsUrl));
            RebuildModuleRows();
            CommandManager.InvalidateRequerySuggested();
        };
        // The rows are built once up front, so the catalog is listed even before any refresh has
        // run.
        RebuildModuleRows();
    }

    public string ModuleSummary => _state.ModuleSummary;
    public string BadgeText => _state.BadgeText;
    public string SeatSummary => _state.SeatSummary;
    public string ShopSeatsUrl => _state.ShopSeatsUrl;
    public bool CoreActive => _state.CoreActive;
    public bool IsDemo => _state.IsDemo;
    public string HardwareId => _state.HardwareId;
    /// <summary>
    /// A dash stands in when no hardware id is known, so the field is never blank.
    /// </summary>
    public string HardwareIdDisplay => string.IsNullOrWhiteSpace(_state.HardwareId) ? "—" : _state.HardwareId;
    public string CloudUrl => _state.CloudUrl;

    /// <summary>Lisans sekmesi / ayrı pencere — panel her zaman görünür.</summary>
    public bool IsPageMode => _alwaysVisible;
    public bool IsPanelVisible => _alwaysVisible || ShowPanel;
    /// <summary>
    /// The demo form shows only in page mode and only while there is no core license.
    /// </summary>
    public bool ShowDemoSection => IsPageMode && !CoreActive;

    public string DemoEmail
    {
        get => _demoEmail;
        set => SetField(ref _demoEmail, value);
    }

    public string DemoPhone
    {
        get => _demoPhone;
        set => SetField(ref _demoPhone, value);
    }

    public string DemoCompany
    {
        get => _demoCompany;
        set => SetField(ref _demoCompany, value);
    }

    /// <summary>PIN kutusu görünür mü.</summary>
    public bool ShowPinField
    {
        // The box is visible if either the constructor flag or the server's PIN requirement asks
        // for it.
        get => _showPinField || _pinRequired;
        set
        {
            if (SetField(ref _showPinField, value))
                OnPropertyChanged(nameof(ShowPinField));
        }
    }

    /// <summary>Sunucu PIN istemiyorsa false.</summary>
    public bool PinRequired
    {
        get => _pinRequired;
        private set
        {
            // ShowPinField is computed from this field, so its change is raised here as well.
            if (SetField(ref _pinRequired, value))
                OnPropertyChanged(nameof(ShowPinField));
        }
    }

    public bool ShowPanel
    {
        get => _showPanel;
        set
        {
            // Writes are ignored in page mode, which keeps IsPanelVisible true.
            if (_alwaysVisible) return;
            if (SetField(ref _showPanel, value))
                OnPropertyChanged(nameof(IsPanelVisible));
        }
    }

    public string Pin
    {
        get => _pin;
        set => SetField(ref _pin, value);
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set => SetField(ref _licenseKey, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // When the message is unchanged the method returns early, so StatusIsError keeps its
            // previous value.
            if (!SetField(ref _statusMessage, value)) return;
            // The message counts as an error if it contains any of five Turkish substrings,
            // ignoring case. For example, the local-API connection text contains "bağlanılamadı"
            // and is flagged, while the missing-core-license text matches none of them and is not.
            // Callers that assign StatusIsError after StatusMessage override this result.
            StatusIsError = !string.IsNullOrWhiteSpace(value) &&
                (value.Contains("hata", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("alınamadı", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("tamamlanamadı", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("bağlanılamadı", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("gerekli", StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool StatusIsError { get => _statusIsError; private set => SetField(ref _statusIsError, value); }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // CanExecute of the Activate, Refresh and StartDemo commands reads Busy, so WPF is
            // asked to re-evaluate them whenever it flips.
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand TogglePanelCommand { get; }
    public ICommand ActivateCommand { get; }
    public ICommand StartDemoCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenShopSeatsCommand { get; }

    /// <summary>
    /// Refreshes license state and chooses a status line from the result. Failures of the heal call
    /// and of the PIN-status query are swallowed, so only errors from the state refresh itself
    /// reach the outer catch and the status line.
    /// </summary>
    public async Task RefreshAsync()
    {
        Busy = true;
        try
        {
            // The heal attempt runs before the state refresh, and any failure of it is ignored.
            try { await _api.HealLicenseAsync(); } catch { }

            await _state.RefreshAsync();
            try
            {
                var status = await _api.GetLicenseStatusAsync();
                // If the status call throws, PinRequired keeps the value it had before.
                PinRequired = status.PinRequired;
            }
            catch { }
            OnPropertyChanged(nameof(ModuleSummary));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(CoreActive));
            OnPropertyChanged(nameof(ShowDemoSection));
            OnPropertyChanged(nameof(IsDemo));
            OnPropertyChanged(nameof(HardwareId));
            OnPropertyChanged(nameof(HardwareIdDisplay));
            OnPropertyChanged(nameof(CloudUrl));
            OnPropertyChanged(nameof(SeatSummary));
            RebuildModuleRows();

            // Priority order: first an unreachable API, showing the state service's summary if it
            // has one, then a missing core license, and otherwise the badge text, or a generic
            // text when the badge is blank.
            if (_state.LastRefreshFailed)
                StatusMessage = string.IsNullOrWhiteSpace(_state.ModuleSummary)
                    ? "Yerel API’ye bağlanılamadı. Gösterge’den API’yi başlatıp Yenile’ye basın. Aşağıdaki katalog yine de paketleri listeler."
                    : _state.ModuleSummary;
            else if (!_state.CoreActive)
                StatusMessage = "Çekirdek lisans yok. 14 gün demo başlatın, anahtar girin veya «Etkinleştir» ile bu donanıma kayıtlı lisansı çekin.";
            else
                StatusMessage = string.IsNullOrWhiteSpace(_state.BadgeText) ? "Durum güncellendi" : _state.BadgeText;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Activation is tried locally first, then in the cloud, and the state is refreshed whatever
    /// the outcome.
    /// </summary>
    private async Task ActivateAsync()
    {
        Busy = true;
        StatusIsError = false;
        try
        {
            var pin = Pin;
            // The key is trimmed before it is sent, so a key typed with surrounding spaces still
            // matches.
            var key = (LicenseKey ?? "").Trim();
            LicenseActivateResponse? resp = null;
            try
            {
                resp = await _api.ActivateLicenseAsync(new LicenseActivateRequest
                {
                    Pin = pin,
                    LicenseKey = key
                });
            }
            catch (Exception ex)
            {
                // This message is shown only briefly: resp stays null, so the cloud branch below
                // replaces it with the cloud result.
                StatusMessage = ex.Message;
            }

            if (resp is null || !resp.Success)
            {
                // An empty key is passed as null to the cloud activator.
                var cloud = await CloudLicenseActivator.ActivateAsync(string.IsNullOrWhiteSpace(key) ? null : key);
                StatusMessage = cloud.Message;
                StatusIsError = !cloud.Success;
                // On a double failure both reasons are kept, cloud first and local second, joined
                // by a middle dot. A local reply without a message adds nothing.
                if (!cloud.Success && resp?.Message is { Length: > 0 } localMsg)
                    StatusMessage = cloud.Message + " · " + localMsg;
            }
            else
            {
                StatusMessage = resp.Message ?? "Aktivasyon tamamlandı";
                StatusIsError = false;
            }

            // The state is refreshed after success and after failure alike, so the badge and the
            // rows reflect what the server now holds.
            await _state.RefreshAsync();
            OnPropertyChanged(nameof(ModuleSummary));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(CoreActive));
            OnPropertyChanged(nameof(ShowDemoSection));
            OnPropertyChanged(nameof(HardwareId));
            OnPropertyChanged(nameof(HardwareIdDisplay));
            RebuildModuleRows();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            StatusIsError = true;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Validates the demo form, registers locally, falls back to the cloud, then refreshes the
    /// state. Early returns still pass through finally, so Busy is cleared.
    /// </summary>
    private async Task StartDemoAsync()
    {
        Busy = true;
        StatusIsError = false;
        try
        {
            // The e-mail is trimmed and lower-cased before validation and sending. Validation only
            // checks that it is non-blank and contains '@'.
            var email = DemoEmail.Trim().ToLowerInvariant();
            var phone = DemoPhone.Trim();
            var company = DemoCompany.Trim();
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                StatusMessage = "Demo için geçerli bir e-posta adresi girin.";
                StatusIsError = true;
                return;
            }

            // Only digits are counted, but the trimmed phone text is sent as typed. For example,
            // "(0532) 123 45 67" gives 11 digits and passes, while "555 12 34" gives 7 and is
            // rejected.
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length < 10)
            {
                StatusMessage = "Demo için geçerli bir telefon numarası girin (en az 10 hane).";
                StatusIsError = true;
                return;
            }

            LicenseActivateResponse? resp = null;
            try
            {
                resp = await _api.RegisterDemoAsync(new DemoRegisterRequest
                {
                    Email = email,
                    Phone = phone,
                    Name = string.IsNullOrWhiteSpace(company) ? null : company
                });
            }
            catch { resp = null; }

            if (resp is null || !resp.Success)
            {
                var cloud = await CloudLicenseActivator.RegisterDemoAsync(
                    email, phone, string.IsNullOrWhiteSpace(company) ? null : company);
                StatusMessage = cloud.Message;
                StatusIsError = !cloud.Success;
                if (!cloud.Success && resp?.Message is { Length: > 0 } localMsg)
                    StatusMessage = cloud.Message + " · " + localMsg;
            }
            else
            {
                StatusMessage = resp.Message ?? "Demo kaydı alındı (14 gün).";
                StatusIsError = false;
            }

            await _state.RefreshAsync();
            OnPropertyChanged(nameof(ModuleSummary));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(CoreActive));
            OnPropertyChanged(nameof(ShowDemoSection));
            OnPropertyChanged(nameof(IsDemo));
            RebuildModuleRows();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            StatusIsError = true;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Rebuilds both collections from scratch. It lists every catalog entry, then any API module
    /// the catalog does not know, then groups the rows by category and recomputes the owned and
    /// available counts.
    /// </summary>
    private void RebuildModuleRows()
    {
        ModuleRows.Clear();
        ModuleGroups.Clear();

        // Module codes are matched ignoring case. If the API returns one code twice, only the
        // first entry is used.
        var owned = _state.Modules
            .GroupBy(m => m.ModuleCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var entry in ModuleCatalog.All)
        {
            owned.TryGetValue(entry.Code, out var dto);
            // A module counts as active only when it is flagged active and carries no reason code.
            // An active entry that still has a reason is shown as a module to buy.
            var active = dto is { Active: true, Reason: null };
            string status;
            // An unreachable API with no data for the entry gives an "unknown" status instead of
            // wrongly showing "buy". For example, an active demo entry with DaysRemaining 9 reads
            // "Paketinizde · Demo · 9 gün", and an entry with reason EXPIRED reads "Süresi dolmuş
            // — satın alın".
            if (_state.LastRefreshFailed && dto is null)
                status = "Durum bilinmiyor — API’yi başlatıp Yenile";
            else if (active)
                status = dto!.InheritedFromCore
                    ? dto!.IsDemo ? $"Paketinizde · Demo · {dto.DaysRemaining} gün" : "Paketinizde (çekirdek)"
                    : dto!.IsDemo ? $"Paketinizde · Demo · {dto.DaysRemaining} gün" : "Paketinizde · Aktif";
            else
                status = dto is not null && !string.IsNullOrWhiteSpace(dto.Reason)
                    ? $"{FriendlyReason(dto.Reason!)} — satın alın"
                    : "Satın alınmalı";

            var detail = new List<string> { entry.Description };
            // The expiry date is appended to the description, converted to local time in
            // day.month.year form.
            if (dto?.ExpiryDate is { } exp)
                detail.Add($"Bitiş: {exp.LocalDateTime:dd.MM.yyyy}");

            ModuleRows.Add(new LicenseModuleRow
            {
                ModuleCode = entry.Code,
                DisplayName = entry.Name,
                Description = entry.Description,
                Category = entry.Category,
                Active = active,
                InheritedFromCore = dto?.InheritedFromCore == true,
                StatusText = status,
                DetailText = string.Join(" · ", detail)
            });
        }

        // API’de dönen ama katalogda olmayan kodlar (ek modüller)
        foreach (var dto in _state.Modules.Where(x => ModuleCatalog.Find(x.ModuleCode) is null))
        {
            // Modules the catalog does not know get generic status texts, with category "Diğer"
            // when the API sends none.
            var active = dto is { Active: true, Reason: null };
            ModuleRows.Add(new LicenseModuleRow
            {
                ModuleCode = dto.ModuleCode,
                DisplayName = FriendlyModuleName(dto.ModuleCode),
                Description = dto.Description ?? "",
                Category = dto.Category ?? "Diğer",
                Active = active,
                InheritedFromCore = dto.InheritedFromCore,
                StatusText = active ? "Paketinizde" : "Kapalı",
                DetailText = dto.Description ?? "—"
            });
        }

        // Groups follow the order in which each category first appears in ModuleRows. Inside each
        // group, active rows come first, then rows are ordered by display name.
        foreach (var g in ModuleRows.GroupBy(r => r.Category))
        {
            var group = new LicenseModuleGroup { Category = g.Key };
            foreach (var row in g.OrderByDescending(r => r.Active).ThenBy(r => r.DisplayName))
                group.Modules.Add(row);
            ModuleGroups.Add(group);
        }

        // These counts cover catalog rows and extra rows together. The summary properties are
        // recomputed from them, so their change notifications follow.
        OwnedCount = ModuleRows.Count(r => r.Active);
        AvailableCount = ModuleRows.Count(r => !r.Active);
        OnPropertyChanged(nameof(OwnedCount));
        OnPropertyChanged(nameof(AvailableCount));
        OnPropertyChanged(nameof(OwnedSummary));
        OnPropertyChanged(nameof(CatalogHint));
    }

    public int OwnedCount { get; private set; }
    public int AvailableCount { get; private set; }

    /// <summary>
    /// For example, 3 active and 11 inactive rows give "3 aktif modül · 11 satın alınabilir". With
    /// no active rows, the text depends on whether the last refresh failed.
    /// </summary>
    public string OwnedSummary =>
        OwnedCount > 0
            ? $"{OwnedCount} aktif modül · {AvailableCount} satın alınabilir"
            : _state.LastRefreshFailed
                ? "API kapalı — aşağıdaki listeden paketleri inceleyin"
                : "Henüz ek modül yok — aşağıdaki listeden seçin";

    public string CatalogHint =>
        "Yeşil = elinizde · Kırmızı = satın alınmalı. Anahtar ile etkinleştirin veya bayinizden paket alın.";

    /// <summary>
    /// Used only for codes that ModuleCatalog.Find does not return. Unmapped codes fall back to
    /// ModuleCatalog.Label.
    /// </summary>
    private static string FriendlyModuleName(string code) => code switch
    {
        LicenseModuleCodes.CorePosErp => "POS / ERP çekirdek",
        LicenseModuleCodes.Variant => "Varyant Yönetimi",
        LicenseModuleCodes.Edonusum => "e-Fatura / e-Arşiv",
        LicenseModuleCodes.FiscalDevice => "Mali cihaz / ÖKC",
        LicenseModuleCodes.OrderDispatch => "Sipariş & İrsaliye",
        LicenseModuleCodes.MultiWarehouse => "Çoklu Depo / Şube",
        LicenseModuleCodes.PriceList => "Fiyat Listeleri & Toptan",
        LicenseModuleCodes.CurrentAccount => "Cari Hesap & Tahsilat",
        LicenseModuleCodes.Trendyol => "Pazaryeri / Trendyol",
        LicenseModuleCodes.LabelDesigner => "Etiket",
        LicenseModuleCodes.Scale => "Barkodlu Terazi",
        LicenseModuleCodes.MultiUser => "Çok Kullanıcı & Yetkilendirme",
        LicenseModuleCodes.DataTransfer => "Excel İçe / Dışa Aktarım",
        LicenseModuleCodes.ReportsPro => "Gelişmiş Rapor & Analiz",
        _ => ModuleCatalog.Label(code),
    };

    /// <summary>
    /// Known server reason codes are turned into Turkish text. Any other code is shown unchanged.
    /// </summary>
    private static string FriendlyReason(string reason) => reason switch
    {
        "NO_LICENSE" => "Lisans yok",
        "EXPIRED" => "Süresi dolmuş",
        "HARDWARE_MISMATCH" => "Donanım uyuşmazlığı",
        "INVALID_SIGNATURE" => "Geçersiz imza",
        "INVALID_TOKEN" => "Geçersiz token",
        "MODULE_NOT_IN_TOKEN" => "Modül bu lisansa dahil değil",
        "CLOCK_TAMPER" => "Sistem saati hatalı",
        _ => reason,
    };
}
