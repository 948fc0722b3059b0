// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    /// <summary>Builds the server; it listens where --urls says (tests pass http://127.0.0.1:0).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        builder.Services.AddSingleton(new Store(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        var app = builder.Build();
        // One request at a time: the in-memory store needs no other guard.
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try { await next(); }
            finally { gate.Release(); }
        });

        app.MapGet("/health", () => new { ok = true, databaseStatus = "in-memory", databaseError = (string?)null });
        MapLicensing(app);
        MapCore(app);
        MapReports(app);
        MapParties(app);
        MapErp(app);
        MapLabel(app);
        MapRestaurant(app);
        MapPos(app);
        return app;
    }
}
