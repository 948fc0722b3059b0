/*
 * Runs the licensing client and state service against the shared fixture's API server, which holds
 * no licence, so every check expects a refusal. Client builds a fresh LicenseApiClient aimed at
 * that server for each test. LicenseStateService wraps one client, and RefreshAsync updates its
 * badge, module list and hardware id and raises StateChanged. The failure test repoints the same
 * client at a closed local port to show what a failed refresh keeps and what it clears.
 */
using BridaVex.Licensing.Models;
using BridaVex.Licensing.Services;
using BridaVex.Shared.Services;

namespace BridaVex.Tests;

[Collection("stub")]
public sealed class LicensingTests(StubFixture stub)
{
    private LicenseApiClient Client()
    {
        var api = new LicenseApiClient();
        api.Configure(stub.BaseUrl + "/");
        return api;
    }

    [Fact]
    public async Task Status_is_read_and_every_module_is_refused()
    {
        using var api = Client();
        var status = await api.GetLicenseStatusAsync();
        Assert.False(status.CoreActive);
        Assert.True(status.ClockOk);
        Assert.NotEmpty(status.Modules);
        Assert.All(status.Modules, m => Assert.Equal("NO_LICENSE", m.Reason));
        // The hardware id in the status matches the one from its own endpoint.
        Assert.Equal(status.HardwareId, await api.GetHardwareIdAsync());
    }

    [Fact]
    public async Task Activation_and_demo_are_refused_with_the_server_message()
    {
        using var api = Client();
        var activate = await api.ActivateLicenseAsync(new LicenseActivateRequest { Pin = "", LicenseKey = "ABC-123" });
        Assert.False(activate.Success);
        Assert.False(string.IsNullOrWhiteSpace(activate.Message));

        var demo = await api.RegisterDemoAsync(new DemoRegisterRequest { Email = "a@b.c", Phone = "5551234567" });
        Assert.False(demo.Success);
        // Both refusals carry the same server message.
        Assert.Equal(activate.Message, demo.Message);
    }

    [Fact]
    public async Task Cloud_activator_is_refused_by_the_licence_server()
    {
        var activate = await CloudLicenseActivator.ActivateAsync(null);
        var demo = await CloudLicenseActivator.RegisterDemoAsync("a@b.c", "5551234567", null);
        Assert.False(activate.Success);
        Assert.StartsWith("Lisans sunucusu", activate.Message);
        Assert.False(demo.Success);
    }

    [Fact]
    public async Task Refresh_sets_badge_and_denies_modules()
    {
        using var api = Client();
        var state = new LicenseStateService(api);
        // Before any refresh, every module is denied.
        Assert.False(state.IsEnabled(LicenseModuleCodes.Restaurant));
        var raised = 0;
        state.StateChanged += (_, _) => raised++;

        await state.RefreshAsync();

        // One refresh raises StateChanged exactly once.
        Assert.Equal(1, raised);
        Assert.False(state.LastRefreshFailed);
        Assert.Equal("Lisans gerekli", state.BadgeText);
        // No licence means a module count of zero appears in the summary.
        Assert.Contains("0", state.ModuleSummary);
        Assert.False(state.IsEnabled(LicenseModuleCodes.Restaurant));
        Assert.False(state.IsEnabled(LicenseModuleCodes.Restaurant.ToLowerInvariant()));
        Assert.False(string.IsNullOrEmpty(state.HardwareId));
    }

    [Fact]
    public async Task Refresh_failure_keeps_cached_hardware_id_and_denies_modules()
    {
        using var api = Client();
        var state = new LicenseStateService(api);
        await state.RefreshAsync();
        var hardwareId = state.HardwareId;

        // Port 9 on loopback is not expected to be listening, so the next refresh fails to
        // connect.
        api.Configure("http://127.0.0.1:9");
        await state.RefreshAsync();

        Assert.True(state.LastRefreshFailed);
        Assert.Equal("Lisans durumu alınamadı", state.BadgeText);
        Assert.StartsWith("Yerel API", state.ModuleSummary);
        Assert.Empty(state.Modules);
        // A failed refresh clears the modules but keeps the hardware id from the last successful
        // one.
        Assert.Equal(hardwareId, state.HardwareId);
    }

    [Fact]
    public void Module_catalog_finds_codes_case_insensitively_and_labels_unknown_codes_by_code()
    {
        // Find matches a lowercase code against the catalog's code.
        var entry = ModuleCatalog.Find("mod_restaurant");
        Assert.NotNull(entry);
        Assert.Equal(LicenseModuleCodes.Restaurant, entry!.Code);
        Assert.Equal(entry.Name, ModuleCatalog.Label(LicenseModuleCodes.Restaurant));
        Assert.Null(ModuleCatalog.Find("MOD_UNKNOWN"));
        // A code missing from the catalog is labelled with the code itself.
        Assert.Equal("MOD_UNKNOWN", ModuleCatalog.Label("MOD_UNKNOWN"));
    }
}
