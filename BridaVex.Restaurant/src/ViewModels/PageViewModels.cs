using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Restaurant.ViewModels;

/// <summary>A page of the restaurant screen; its view binds the shared restaurant state through Main.</summary>
public abstract class RestaurantPageViewModel(MainViewModel main) : ViewModelBase
{
    public MainViewModel Main { get; } = main;
}

public sealed class FloorPlanViewModel(MainViewModel main) : RestaurantPageViewModel(main);

public sealed class SessionDetailViewModel(MainViewModel main) : RestaurantPageViewModel(main);

public sealed class PlatformInboxViewModel(MainViewModel main) : RestaurantPageViewModel(main);

/// <summary>The kitchen moves a queued line on; a ready line leaves the queue.</summary>
public sealed class KitchenViewModel : RestaurantPageViewModel
{
    public KitchenViewModel(MainViewModel main) : base(main)
    {
        MarkPreparingCommand = LineStatusCommand("PREPARING");
        MarkReadyCommand = LineStatusCommand("READY");
    }

    public ICommand MarkPreparingCommand { get; }
    public ICommand MarkReadyCommand { get; }

    /// <summary>The parameter is the queued line; the guard is here, as UpdateKitchenStatusAsync has none.</summary>
    private RelayCommand LineStatusCommand(string status) => new(
        async p => await Main.UpdateKitchenStatusAsync(((KitchenQueueItemDto)p!).Id, status),
        p => p is KitchenQueueItemDto && Main.IsLoggedIn && !Main.Busy);
}

/// <summary>The whole menu (up to 200 items of a search), read when the page opens.</summary>
public sealed class MenuViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private string _search = "";
    private string _status = "";

    public MenuViewModel(MainViewModel main, ApiClient api)
    {
        _main = main;
        LoadCommand = new RelayCommand(async () => await LoadAsync());
    }

    public ObservableCollection<ItemDto> MenuItems { get; } = new();
    public ICommand LoadCommand { get; }
    public string Search { get => _search; set => SetField(ref _search, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    /// <summary>Also reloads the tab page's item list, so both show the prices just read.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var rows = await _main.SearchMenuItemsAsync(Search);
            MenuItems.Clear();
            foreach (var item in rows)
                MenuItems.Add(item);
            await _main.ReloadAdisyonItemsAsync();
            Status = $"{MenuItems.Count} ürün";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}

/// <summary>
/// The address the waiters' mobile devices use to reach the API: where the API runs on this PC,
/// the PC's network address instead of the local one.
/// </summary>
public sealed class SettingsViewModel : RestaurantPageViewModel
{
    private string _apiAddress = "";
    private string _mobileAddress = "";

    public SettingsViewModel(MainViewModel main) : base(main) =>
        RefreshCommand = new RelayCommand(RefreshMobileInfo);

    public ICommand RefreshCommand { get; }
    public string ApiAddress { get => _apiAddress; private set => SetField(ref _apiAddress, value); }
    public string MobileAddress { get => _mobileAddress; private set => SetField(ref _mobileAddress, value); }

    public void RefreshMobileInfo()
    {
        ApiAddress = SettingsService.Load().ApiBaseUrl;
        var (host, port) = ClientNetworkHelper.ParseBaseUrl(ApiAddress);
        if (ClientNetworkHelper.IsLocalHost(host))
            host = NetworkAddress() ?? host;
        MobileAddress = ClientNetworkHelper.BuildBaseUrl(host, port);
    }

    private static string? NetworkAddress()
    {
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
