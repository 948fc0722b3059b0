// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    /// <summary>Errors are answered as {"message": "..."}, which ApiClient shows.</summary>
    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static bool Matches(string? text, string q) =>
        text?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true;

    private static void MapCore(WebApplication app)
    {
        app.MapPost("/api/v1/auth/login", (LoginRequest req, Store db) =>
        {
            var user = db.SeedList<LoginRequest>("users").FirstOrDefault(u =>
                string.Equals(u.Email, req.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == req.Password);
            if (user is null)
                return Error(401, "E-posta veya şifre hatalı.");
            var token = Store.NewId();
            db.Tokens.Add(token);
            return Results.Ok(new LoginResponse { Token = token, Email = user.Email });
        });
        app.MapPost("/api/v1/auth/logout", (HttpRequest r, Store db) =>
        {
            db.Tokens.Remove(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return new ApiMessage { Message = "Çıkış yapıldı." };
        });
        app.MapPost("/api/v1/auth/heartbeat", (HttpRequest r, Store db) =>
            db.Tokens.Contains(r.Headers.Authorization.ToString().Replace("Bearer ", ""))
                ? Results.Ok(new ApiMessage { Message = "ok" })
                : Error(401, "Oturum geçersiz."));

        // No newer build is known here: the latest version is the one the client runs.
        app.MapGet("/api/v1/app-updates/latest", (string? app, string? current) =>
            new { latestVersion = current, downloadUrl = (string?)null });

        app.MapGet("/api/v1/items", (string? search, int? take, Store db) =>
        {
            var q = (search ?? "").Trim();
            return db.Items
                .Where(i => q.Length == 0 || Matches(i.Name, q) || Matches(i.Code, q)
                            || i.Variants.Any(v => v.Barcode == q))
                .Take(take is > 0 ? take.Value : 50)
                .ToList();
        });
        app.MapGet("/api/v1/items/barcode/{barcode}", (string barcode, Store db) =>
        {
            var q = barcode.Trim();
            var item = db.Items.FirstOrDefault(i => i.Variants.Any(v => v.Barcode == q))
                       ?? db.Items.FirstOrDefault(i => string.Equals(i.Code, q, StringComparison.OrdinalIgnoreCase));
            return new BarcodeLookupResult
            {
                Found = item is not null,
                Item = item,
                ItemVariantId = item?.Variants.FirstOrDefault(v => v.Barcode == q)?.Id
            };
        });
        app.MapGet("/api/v1/cash-registers", (bool? active, Store db) =>
            db.CashRegisters.Where(c => active != true || c.IsActive).ToList());
        // A device attached to a cash register shows that register's name.
        app.MapGet("/api/v1/fiscal-devices", (Store db) => db.FiscalDevices.Select(d =>
        {
            d.CashRegisterName = db.CashRegisters.FirstOrDefault(c => c.FiscalDevice?.Id == d.Id)?.Name;
            return d;
        }).ToList());
        app.MapGet("/api/v1/parties", (string? search, Store db) =>
        {
            var q = (search ?? "").Trim();
            return db.Parties.Where(p => q.Length == 0 || Matches(p.Title, q) || Matches(p.Code, q)).ToList();
        });
        app.MapGet("/api/v1/documents", (string? type, int? take, Store db) =>
            db.Documents.Where(d => string.IsNullOrEmpty(type) || d.DocumentType == type)
                .OrderByDescending(d => d.CreatedAt)
                .Take(take is > 0 ? take.Value : 50)
                .ToList());
        app.MapGet("/api/v1/documents/{id}", (string id, Store db) =>
            db.FindDocument(id) is { } doc ? Results.Ok(doc) : Error(404, "Belge bulunamadı."));
    }
}
