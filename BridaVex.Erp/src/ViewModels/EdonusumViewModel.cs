/*
 * Edits one stored connection setting for an e-invoice integrator: `LoadAsync` fetches every
 * integrator row through `ApiClient`, picks one, and assigning `Selected` copies that row into the
 * bound form fields. `SaveAsync` builds a request from the form and creates a new row when
 * `Selected` is null, or updates the selected row by Id, then reloads. The `Busy` flag is shared
 * by all commands: setting it re-queries their CanExecute, so buttons stay disabled while a call
 * runs. `IsProd` and `BaseUrl` are linked, because switching environments rewrites the URL.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Erp.ViewModels;

/// <summary>Doğan e-Dönüşüm (EFATURA) — API kullanıcı adı + şifre.</summary>
public sealed class EdonusumViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private bool _busy;
    private InvoiceIntegratorConfigDto? _selected;
    private bool _isProd;
    private string _status = "";
    private string _userName = "";
    private string _password = "";
    /// <summary>
    /// Starts on the test address, which is the same value `NewDraft` and the `IsProd` setter use
    /// for the non-production case.
    /// </summary>
    private string _baseUrl = "https://efaturatest.doganedonusum.com";
    private string _gbAlias = "";
    private string _efaturaSeri = "EFN";
    private string _earsivSeri = "EAN";

    public EdonusumViewModel(ApiClient api)
    {
        _api = api;
        // Each command's CanExecute reads `Busy`, so these only re-enable after the `Busy` setter
        // calls `InvalidateRequerySuggested`.
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !Busy);
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => !Busy);
        // Test and Delete act on `Selected.Id`, so they stay disabled until a stored row is
        // selected.
        TestCommand = new RelayCommand(async () => await TestAsync(), () => !Busy && Selected is not null);
        DeleteCommand = new RelayCommand(async () => await DeleteAsync(), () => !Busy && Selected is not null);
        NewCommand = new RelayCommand(NewDraft, () => !Busy);
    }

    public ObservableCollection<InvoiceIntegratorConfigDto> Items { get; } = new();
    public ICommand RefreshCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand NewCommand { get; }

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
            if (!SetField(ref _busy, value))
                return;
            // Runs only when the value actually changed, because `SetField` returns false for an
            // equal value.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public InvoiceIntegratorConfigDto? Selected
    {
        get => _selected;
        set
        {
            if (!SetField(ref _selected, value))
                return;
            // A null selection leaves the form fields as they are; only `NewDraft` clears them.
            if (value is not null)
                ApplyToForm(value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string UserName
    {
        get => _userName;
        set => SetField(ref _userName, value);
    }

    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

    public string BaseUrl
    {
        get => _baseUrl;
        set => SetField(ref _baseUrl, value);
    }

    public string GbAlias
    {
        get => _gbAlias;
        set => SetField(ref _gbAlias, value);
    }

    public string EfaturaSeri
    {
        get => _efaturaSeri;
        set => SetField(ref _efaturaSeri, value);
    }

    public string EarsivSeri
    {
        get => _earsivSeri;
        set => SetField(ref _earsivSeri, value);
    }

    public bool IsProd
    {
        get => _isProd;
        set
        {
            if (!SetField(ref _isProd, value))
                return;
            // Flipping the environment overwrites any custom `BaseUrl` with the fixed production
            // or test address.
            BaseUrl = value ? "https://efatura.doganedonusum.com" : "https://efaturatest.doganedonusum.com";
        }
    }

    /// <summary>
    /// Clears and refills `Items`, then selects a row; assigning `Selected` runs `ApplyToForm` for
    /// that row.
    /// </summary>
    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            Items.Clear();
            foreach (var row in await _api.GetInvoiceIntegratorsAsync())
                Items.Add(row);
            Status = Items.Count == 0
                ? "Doğan e-Dönüşüm ayarı yok — kaydedin"
                : $"{Items.Count} entegratör";
            // Prefers the first active row whose `Provider` matches the saved provider code,
            // ignoring case, and falls back to the first row; with no rows `Selected` becomes
            // null.
            Selected = Items.FirstOrDefault(i => i.IsActive
                && i.Provider.Equals("DOGAN", StringComparison.OrdinalIgnoreCase))
                ?? Items.FirstOrDefault();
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

    private void NewDraft()
    {
        // A null `Selected` makes the next save create a new row instead of updating one.
        Selected = null;
        UserName = "";
        Password = "";
        // If `IsProd` was already false, its setter does nothing, so the next line resets
        // `BaseUrl` explicitly.
        IsProd = false;
        BaseUrl = "https://efaturatest.doganedonusum.com";
        GbAlias = "";
        EfaturaSeri = "EFN";
        EarsivSeri = "EAN";
        Status = "Yeni Doğan ayarı";
    }

    private void ApplyToForm(InvoiceIntegratorConfigDto row)
    {
        UserName = row.ApiKey ?? "";
        Password = row.ApiSecret ?? "";
        BaseUrl = row.BaseUrl;
        // Writes the field instead of the `IsProd` property so the setter does not replace the
        // stored `BaseUrl`; the URL counts as production only when it lacks the test marker and
        // contains the provider host name.
        _isProd = !row.BaseUrl.Contains("efaturatest", StringComparison.OrdinalIgnoreCase)
                  && row.BaseUrl.Contains("doganedonusum", StringComparison.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(IsProd));

        try
        {
            // Blank `ExtraConfig` is parsed as an empty object, so every lookup below falls back
            // to its default.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(row.ExtraConfig) ? "{}" : row.ExtraConfig);
            var root = doc.RootElement;
            GbAlias = root.TryGetProperty("gbAlias", out var gba) ? gba.GetString() ?? "" : "";
            EfaturaSeri = root.TryGetProperty("efaturaSeri", out var es) ? es.GetString() ?? "EFN" : "EFN";
            EarsivSeri = root.TryGetProperty("earsivSeri", out var ea) ? ea.GetString() ?? "EAN" : "EAN";
            // An explicit "prod" environment in the stored JSON forces production even when the
            // URL check said test.
            if (root.TryGetProperty("environment", out var envProp) && envProp.GetString() == "prod")
            {
                _isProd = true;
                OnPropertyChanged(nameof(IsProd));
            }
        }
        catch
        {
            // Malformed JSON, or a property that is not a string, lands here; the defaults are
            // restored, but `IsProd` keeps the value derived from the URL.
            GbAlias = "";
            EfaturaSeri = "EFN";
            EarsivSeri = "EAN";
        }
    }

    /// <summary>
    /// Series codes are trimmed and upper-cased, and blank ones fall back to the defaults; for
    /// example " efn " becomes "EFN".
    /// </summary>
    private object BuildExtra() => new
    {
        environment = IsProd ? "prod" : "test",
        gbAlias = GbAlias?.Trim() ?? "",
        efaturaSeri = string.IsNullOrWhiteSpace(EfaturaSeri) ? "EFN" : EfaturaSeri.Trim().ToUpperInvariant(),
        earsivSeri = string.IsNullOrWhiteSpace(EarsivSeri) ? "EAN" : EarsivSeri.Trim().ToUpperInvariant(),
        customerGroup = "NORMAL",
        senderName = "BridaVex"
    };

    private async Task SaveAsync()
    {
        // Both credentials must be non-blank before any request is sent; `Busy` is not touched on
        // this path.
        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
        {
            Status = "Kullanıcı adı ve şifre gerekli";
            return;
        }

        Busy = true;
        try
        {
            var request = new InvoiceIntegratorRequest
            {
                Provider = "DOGAN",
                BaseUrl = string.IsNullOrWhiteSpace(BaseUrl)
                    ? (IsProd ? "https://efatura.doganedonusum.com" : "https://efaturatest.doganedonusum.com")
                    : BaseUrl.Trim(),
                ApiKey = UserName.Trim(),
                ApiSecret = Password,
                ExtraConfig = BuildExtra(),
                IsActive = true
            };

            // Create or update is chosen only by whether a stored row is selected.
            if (Selected is null)
                await _api.CreateInvoiceIntegratorAsync(request);
            else
                await _api.UpdateInvoiceIntegratorAsync(Selected.Id, request);

            // The reload picks the selection again by the same preference rule, so a different row
            // may become selected after the save.
            await LoadAsync();
            Status = "Doğan e-Dönüşüm ayarı kaydedildi";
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

    private async Task TestAsync()
    {
        if (Selected is null)
            return;
        Busy = true;
        try
        {
            // Any failure from the API call is caught below and shown both in `Status` and in a
            // warning box.
            await _api.TestInvoiceIntegratorAsync(Selected.Id);
            Status = "Bağlantı başarılı — Giriş başarılı";
            MessageBox.Show("Doğan e-Dönüşüm oturumu açıldı.",
                "Bağlantı testi", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloads after a successful test so the list shows the row as the server now returns
            // it.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            MessageBox.Show(ex.Message, "Bağlantı testi başarısız",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task DeleteAsync()
    {
        if (Selected is null)
            return;
        // Deletion proceeds only on an explicit Yes; any other answer returns without setting
        // `Busy`.
        if (MessageBox.Show("Bu Doğan ayarı silinsin mi?", "Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
            return;

        Busy = true;
        try
        {
            // After the delete, `LoadAsync` picks a new selection from the remaining rows.
            await _api.DeleteInvoiceIntegratorAsync(Selected.Id);
            Status = "Silindi";
            await LoadAsync();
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
}
