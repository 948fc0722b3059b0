/*
 * Holds the latest license status fetched through LicenseApiClient and exposes it as bindable
 * properties for the UI, plus a per-module enabled check. RefreshAsync is the only place the
 * snapshot is replaced. On success it stores the DTO and rebuilds the badge and summary text. On
 * failure it clears the snapshot, shows an error summary and still tries to fetch a hardware id.
 * Each refresh ends by raising StateChanged and change notifications, because the read-only
 * properties compute from the snapshot and bindings would not update otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVex.Licensing.Models;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Licensing.Services;

public sealed class LicenseStateService : ViewModelBase
{
    private readonly LicenseApiClient _api;
    private LicenseStatusDto? _status;
    private bool _lastRefreshFailed;
    /// <summary>
    /// Keeps the last non-blank hardware id from either the status or the hardware-id endpoint;
    /// nothing clears it, so it survives failed refreshes.
    /// </summary>
    private string? _cachedHardwareId;
    private string _badgeText = "";
    private string _moduleSummary = "";

    public LicenseStateService(LicenseApiClient api)
    {
        _api = api;
    }

    public bool IsDemo => _status?.IsDemo == true;
    public int DemoDaysRemaining => _status?.DemoDaysRemaining ?? 0;
    public bool CoreActive => _status?.CoreActive == true;
    /// <summary>
    /// Reads true when no status is loaded, so a missing snapshot is not shown as a clock problem.
    /// </summary>
    public bool ClockOk => _status?.ClockOk != false;
    public bool LastRefreshFailed => _lastRefreshFailed;
    public string? HardwareId => _status?.HardwareId ?? _cachedHardwareId;
    public string? CloudUrl => _status?.CloudUrl;
    /// <summary>
    /// Prefers the server's text. Otherwise it shows the unlimited wording or active/max, so 2
    /// sessions of 3 gives "Aynı anda giriş: 2/3". With no status it is the empty string.
    /// </summary>
    public string? SeatSummary => _status?.SeatSummary ?? (_status?.SeatsUnlimited == true
        ? "Aynı anda giriş: sınırsız"
        : _status is not null
            ? $"Aynı anda giriş: {_status.ActiveSessions}/{_status.MaxConcurrentUsers}"
            : "");

    /// <summary>
    /// Uses the status cloud URL without its trailing slash, or a fixed fallback host when that URL
    /// is blank, then appends the seat-pack shop path.
    /// </summary>
    public string ShopSeatsUrl => $"{(string.IsNullOrWhiteSpace(_status?.CloudUrl) ? "https://lisans.example" : _status!.CloudUrl!.TrimEnd('/'))}/panel/shop.php?sku=seat-pack-1#seats";
    /// <summary>
    /// Yields an empty list when no status is loaded.
    /// </summary>
    public IReadOnlyList<LicenseModuleDto> Modules => _status?.Modules ?? (IReadOnlyList<LicenseModuleDto>)Array.Empty<LicenseModuleDto>();

    public string BadgeText
    {
        get => _badgeText;
        private set => SetField(ref _badgeText, value);
    }

    public string ModuleSummary
    {
        get => _moduleSummary;
        private set => SetField(ref _moduleSummary, value);
    }

    public event EventHandler? StateChanged;

    public bool IsEnabled(string moduleCode)
    {
        if (_status is null)
            return false;

        // The first module with an exact, case-sensitive code match decides. A missing module, an
        // active module with any Reason text, or any module before the first successful refresh
        // counts as off.
        var m = _status.Modules.FirstOrDefault(x => x.ModuleCode == moduleCode);
        return m is not null && m.Active && m.Reason is null;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            _status = await _api.GetLicenseStatusAsync(ct);
            _lastRefreshFailed = false;
            // Only non-blank ids update the cache, so a status without an id keeps the previous
            // one visible through HardwareId.
            if (!string.IsNullOrWhiteSpace(_status?.HardwareId))
                _cachedHardwareId = _status.HardwareId;
            UpdatePresentation();
        }
        catch (Exception ex)
        {
            // Clearing the snapshot makes IsEnabled return false for every module and the computed
            // properties fall back to their defaults until a later refresh succeeds.
            _status = null;
            _lastRefreshFailed = true;
            // Badge and summary are set here directly because UpdatePresentation returns early
            // without a status.
            BadgeText = "Lisans durumu alınamadı";
            ModuleSummary = FormatRefreshFailure(ex);
            try
            {
                // A best-effort lookup so HardwareId can still show a value while the status call
                // fails; its own errors are ignored.
                var hw = await _api.GetHardwareIdAsync(ct);
                if (!string.IsNullOrWhiteSpace(hw))
                    _cachedHardwareId = hw;
            }
            catch
            {
                /* yerel API yok */
            }
        }

        // Runs after both paths. These notifications cover the computed properties, while
        // BadgeText and ModuleSummary already notify through SetField.
        StateChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(IsDemo));
        OnPropertyChanged(nameof(DemoDaysRemaining));
        OnPropertyChanged(nameof(CoreActive));
        OnPropertyChanged(nameof(ClockOk));
        OnPropertyChanged(nameof(LastRefreshFailed));
        OnPropertyChanged(nameof(HardwareId));
        OnPropertyChanged(nameof(CloudUrl));
        OnPropertyChanged(nameof(Modules));
        OnPropertyChanged(nameof(SeatSummary));
        OnPropertyChanged(nameof(ShopSeatsUrl));
    }

    /// <summary>
    /// Checks run in order: schema wording for LicenseQuota or P2021 first, then connection wording
    /// in Turkish or English, otherwise the message cut to 180 characters, so a 250-character
    /// message keeps 180 plus "…".
    /// </summary>
    private static string FormatRefreshFailure(Exception ex)
    {
        var msg = ex.Message ?? "";
        if (msg.Contains("LicenseQuota", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("P2021", StringComparison.OrdinalIgnoreCase))
        {
            return "Veritabanı şeması eksik (LicenseQuota). API yeniden başlatılınca migration uygulanır; veya Kontrol Paneli → Kurulum.";
        }

        if (msg.Contains("bağlan", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("refused", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("No connection", StringComparison.OrdinalIgnoreCase))
        {
            return "Yerel API’ye bağlanılamadı. ControlPanel’den API’yi başlatıp Yenile’ye basın.";
        }

        var trimmed = msg.Length > 180 ? msg[..180] + "…" : msg;
        return "Lisans API hatası: " + trimmed;
    }

    private void UpdatePresentation()
    {
        if (_status is null)
            return;

        // Badge precedence runs clock error, then an install trial with days left, then a demo
        // with days left, then missing core, then full license. For example, a demo at 0 days with
        // core inactive shows "Lisans gerekli" unless the install trial has expired.
        if (!_status.ClockOk)
        {
            BadgeText = _status.ClockMessage ?? "Sistem saati hatalı";
        }
        else if (_status.InstallTrialActive && _status.InstallTrialDaysRemaining > 0)
        {
            BadgeText = $"Deneme: {_status.InstallTrialDaysRemaining} gün";
        }
        else if (_status.IsDemo && _status.DemoDaysRemaining > 0)
        {
            BadgeText = $"Demo: {_status.DemoDaysRemaining} gün";
        }
        else if (!_status.CoreActive)
        {
            BadgeText = _status.InstallTrialExpired ? "Deneme süresi doldu" : "Lisans gerekli";
        }
        else
        {
            BadgeText = "Full lisans";
        }

        // TotalModules above 0 means the server supplied the counts. Otherwise both come from
        // Modules using IsEnabled's Active-and-no-Reason rule, so 3 passing entries out of 5 gives
        // "3/5".
        var active = _status.TotalModules > 0
            ? _status.ActiveCount
            : _status.Modules.Count(m => m is { Active: true, Reason: null });
        var total = _status.TotalModules > 0 ? _status.TotalModules : _status.Modules.Count;
        var cloud = string.IsNullOrWhiteSpace(_status.CloudUrl)
            ? "lisans.example"
            : _status.CloudUrl;
        var seat = string.IsNullOrWhiteSpace(_status.SeatSummary)
            ? _status.SeatsUnlimited
                ? "Aynı anda giriş: sınırsız"
                : $"Aynı anda giriş: {_status.ActiveSessions}/{_status.MaxConcurrentUsers}"
            : _status.SeatSummary;

        // A server module summary replaces the active/total count. The demo format in this branch
        // has no Cloud part, unlike the other three formats.
        if (!string.IsNullOrWhiteSpace(_status.ModuleSummary))
        {
            ModuleSummary = _status.IsDemo
                ? $"Demo — {_status.DemoDaysRemaining} gün · {_status.ModuleSummary} · {seat} · HW: {_status.HardwareId}"
                : $"{_status.ModuleSummary} · {seat} · HW: {_status.HardwareId} · Cloud: {cloud}";
        }
        else
        {
            ModuleSummary = _status.IsDemo
                ? $"Demo — {_status.DemoDaysRemaining} gün · {active}/{total} aktif · {seat} · HW: {_status.HardwareId} · Cloud: {cloud}"
                : $"Full · {active}/{total} aktif · {seat} · HW: {_status.HardwareId} · Cloud: {cloud}";
        }
    }
}
