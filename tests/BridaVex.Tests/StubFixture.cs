extern alias stub;

using stub::BridaVex.Api.Stub;
using BridaVex.Shared.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVex.Tests;

/// <summary>The stand-in server started in-process on a free port, with settings in a temp folder.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        SettingsService.FilePath = Path.Combine(Path.GetTempPath(), "bridavex-tests-" + Guid.NewGuid().ToString("N"), "settings.json");
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var settings = SettingsService.Load();
        settings.ApiBaseUrl = BaseUrl;
        settings.LicenseCloudUrl = BaseUrl;
        SettingsService.Save(settings);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
