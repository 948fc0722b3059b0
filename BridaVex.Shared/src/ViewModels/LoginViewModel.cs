using System.Windows.Input;
using BridaVex.Shared.Services;

namespace BridaVex.Shared.ViewModels;

/// <summary>Logs in through the API; on success the token and e-mail are kept in the settings.</summary>
public sealed class LoginViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly Action _onLoggedIn;
    private string _email;
    private string _password = "";
    private string _status = "";
    private bool _busy;

    public LoginViewModel(ApiClient api, Action onLoggedIn)
    {
        _api = api;
        _onLoggedIn = onLoggedIn;
        _email = SettingsService.Load().Email ?? "";
        LoginCommand = new RelayCommand(async () => await LoginAsync(), () => !Busy);
    }

    public ICommand LoginCommand { get; }

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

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
            if (SetField(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            Status = "E-posta ve şifre girin.";
            return;
        }

        Busy = true;
        Status = "Giriş yapılıyor…";
        try
        {
            var settings = SettingsService.Load();
            _api.Configure(settings.ApiBaseUrl, null);
            var res = await _api.LoginAsync(Email.Trim(), Password);
            settings.Token = res.Token;
            settings.Email = res.Email;
            SettingsService.Save(settings);
            Password = "";
            Status = "";
            _onLoggedIn();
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
