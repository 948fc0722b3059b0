/*
 * Checks the client start-up pieces: logging in and out through ApiClient against the shared stub
 * server, the per-application single-instance lock, base URL parsing and building, and the main
 * menu's first state. Only the login test talks to the server. The lock test works on a fresh temp
 * folder, which it sets through a static property.
 */
using BridaVex.Pos.ViewModels;
using BridaVex.Shared.Exceptions;
using BridaVex.Shared.Services;

namespace BridaVex.Tests;

[Collection("stub")]
public sealed class PosStartTests(StubFixture stub)
{
    [Fact]
    public async Task Login_accepts_the_seeded_user_and_refuses_a_wrong_password()
    {
        using var api = new ApiClient();
        api.Configure(stub.BaseUrl, null);

        // A wrong password throws ApiException carrying the server's message and leaves the client
        // logged out.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("kasiyer@bridavex.local", "yanlis"));
        Assert.Equal("E-posta veya şifre hatalı.", ex.Message);
        Assert.False(api.IsLoggedIn);

        // The email is matched regardless of case, and the response returns it in lower case.
        var res = await api.LoginAsync("KASIYER@bridavex.local", "1234");
        Assert.True(api.IsLoggedIn);
        Assert.Equal("kasiyer@bridavex.local", res.Email);
        await api.HeartbeatAsync();
        await api.LogoutAsync();
        // After logout, a heartbeat throws ApiException.
        await Assert.ThrowsAsync<ApiException>(() => api.HeartbeatAsync());
    }

    [Fact]
    public void Single_instance_lock_refuses_a_second_holder_until_released()
    {
        // A new folder per run keeps locks left by earlier runs from interfering; LockFolder is
        // static, so the change holds for every later caller in the process.
        AppSingleInstance.LockFolder = Path.Combine(Path.GetTempPath(), "bridavex-lock-" + Guid.NewGuid().ToString("N"));
        Assert.True(AppSingleInstance.TryAcquire(BridaVexApp.Pos, out var first));
        // A second holder of the same app is refused and gets null.
        Assert.False(AppSingleInstance.TryAcquire(BridaVexApp.Pos, out var second));
        Assert.Null(second);
        // Locks are kept per app, so the ERP lock is still free while the POS lock is held.
        Assert.True(AppSingleInstance.TryAcquire(BridaVexApp.Erp, out var other));

        first!.Dispose();
        // Disposing the first handle releases the lock for a new holder.
        Assert.True(AppSingleInstance.TryAcquire(BridaVexApp.Pos, out var third));
        third!.Dispose();
        other!.Dispose();
    }

    [Fact]
    public void Network_helper_parses_builds_and_tells_a_terminal()
    {
        Assert.Equal(("192.168.1.20", 5000), ClientNetworkHelper.ParseBaseUrl("http://192.168.1.20:5000/"));
        Assert.Equal(("kasa-pc", 3842), ClientNetworkHelper.ParseBaseUrl("kasa-pc"));
        Assert.Equal(("127.0.0.1", 3842), ClientNetworkHelper.ParseBaseUrl(null));
        // Spaces around the host are trimmed before the URL is built.
        Assert.Equal("http://10.0.0.5:3842", ClientNetworkHelper.BuildBaseUrl(" 10.0.0.5 ", 3842));
        // A localhost URL does not mark a terminal, while a LAN address does.
        Assert.False(InstallComponents.IsTerminalRole("http://localhost:3842"));
        Assert.True(InstallComponents.IsTerminalRole("http://10.0.0.5:3842"));
    }

    [Fact]
    public void Main_menu_groups_toggle_and_cards_show_the_licence_state()
    {
        var main = new MainViewModel();
        var menu = main.MenuVm;
        Assert.True(menu.IsOperationsExpanded);
        // Opening one group collapses the group that was open, and toggling it again leaves all
        // three closed.
        menu.ToggleGroupCommand.Execute("integration");
        Assert.True(menu.IsIntegrationExpanded);
        Assert.False(menu.IsOperationsExpanded);
        menu.ToggleGroupCommand.Execute("integration");
        Assert.False(menu.IsIntegrationExpanded || menu.IsOperationsExpanded || menu.IsSystemExpanded);

        // No licence state has been read yet: the fiscal card says a licence is needed.
        var fiscal = menu.GroupIntegration.Items.Single(c => c.Title == "Mali cihazlar");
        Assert.Equal("Lisans gerekli", fiscal.StatusBadge);
        // The card runs the main view model's own command object.
        Assert.Same(main.ShowFiscalDevicesCommand, fiscal.Command);
        Assert.Equal("Bugün henüz satış yok", menu.DaySummaryText);
    }
}
