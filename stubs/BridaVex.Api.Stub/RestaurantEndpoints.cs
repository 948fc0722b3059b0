// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    private const string RestaurantApi = "/api/v1/restaurant";

    /// <summary>Runs a change on an open tab and answers the tab with its totals recomputed.</summary>
    private static IResult OnActiveSession(Store db, string id, Func<RestaurantSessionDto, IResult?> change)
    {
        var session = db.RestaurantSessions.FirstOrDefault(s => s.Id == id && Store.IsActive(s));
        if (session is null)
            return Error(404, "Açık adisyon bulunamadı.");
        return change(session) ?? Results.Ok(Store.Recalculate(session));
    }

    private static KitchenQueueItemDto KitchenItem(RestaurantSessionDto session, RestaurantSessionLineDto line) => new()
    {
        Id = line.Id,
        SessionId = session.Id,
        TableName = session.Table?.Name ?? session.Source,
        ItemName = line.ItemName,
        Quantity = line.Quantity,
        Note = line.Note,
        Status = line.KitchenStatus ?? ""
    };

    private static void MapRestaurant(WebApplication app)
    {
        app.MapGet(RestaurantApi + "/tables", (Store db) => db.Tables.Select(t => new RestaurantTableDto
        {
            Id = t.Id, Code = t.Code, Name = t.Name, Area = t.Area, Seats = t.Seats, ActiveSession = db.ActiveSessionOf(t.Id)
        }).ToList());
        app.MapPost(RestaurantApi + "/tables", (RestaurantTableRequest req, Store db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.Name))
                return Error(400, "Masa kodu ve adı gerekli.");
            if (db.Tables.Any(t => string.Equals(t.Code, req.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Error(409, $"{req.Code.Trim()} kodlu masa zaten var.");
            var table = new RestaurantTableDto
            {
                Id = Store.NewId(), Code = req.Code.Trim(), Name = req.Name.Trim(), Area = req.Area, Seats = Math.Max(1, req.Seats)
            };
            db.Tables.Add(table);
            return Results.Ok(table);
        });

        app.MapGet(RestaurantApi + "/sessions", (string? status, Store db) => db.RestaurantSessions
            .Where(s => string.IsNullOrEmpty(status) || (status == "ACTIVE" ? Store.IsActive(s) : s.Status == status))
            .ToList());
        app.MapPost(RestaurantApi + "/sessions", (OpenRestaurantSessionRequest req, Store db) =>
        {
            var table = db.Tables.FirstOrDefault(t => t.Id == req.TableId);
            if (table is null)
                return Error(404, "Masa bulunamadı.");
            if (db.ActiveSessionOf(table.Id) is not null)
                return Error(409, table.Name + " için açık adisyon zaten var.");
            var session = new RestaurantSessionDto
            {
                Id = Store.NewId(), Table = table, GuestCount = Math.Max(1, req.GuestCount), Notes = req.Notes
            };
            db.RestaurantSessions.Add(session);
            return Results.Ok(session);
        });
        app.MapPost(RestaurantApi + "/sessions/{id}/lines", (string id, RestaurantSessionLineRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                var item = db.FindItem(req.ItemId);
                if (item is null)
                    return Error(404, "Ürün bulunamadı.");
                if (req.Quantity <= 0)
                    return Error(400, "Miktar sıfırdan büyük olmalı.");
                session.Lines.Add(new RestaurantSessionLineDto
                {
                    Id = Store.NewId(), ItemId = item.Id, ItemName = item.Name, Unit = req.Unit, Quantity = req.Quantity,
                    UnitPrice = req.UnitPrice, TaxRate = req.TaxRate, Note = req.Note
                });
                return null;
            }));
        // Quantity 0 (what the minus button sends for a single portion) removes the line.
        app.MapPut(RestaurantApi + "/sessions/{id}/lines/{lineId}", (string id, string lineId, UpdateRestaurantSessionLineRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                var line = session.Lines.FirstOrDefault(l => l.Id == lineId);
                if (line is null)
                    return Error(404, "Adisyon satırı bulunamadı.");
                line.Quantity = req.Quantity;
                line.Note = req.Note;
                if (line.Quantity <= 0)
                    session.Lines.Remove(line);
                return null;
            }));
        app.MapDelete(RestaurantApi + "/sessions/{id}/lines/{lineId}", (string id, string lineId, Store db) =>
            OnActiveSession(db, id, session =>
                session.Lines.RemoveAll(l => l.Id == lineId) == 0 ? Error(404, "Adisyon satırı bulunamadı.") : null));
        // Sending to the kitchen queues the lines that were not sent yet.
        app.MapPut(RestaurantApi + "/sessions/{id}/status", (string id, RestaurantSessionStatusRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                if (req.Status is not ("OPEN" or "SENT_TO_KITCHEN" or "READY"))
                    return Error(400, "Geçersiz adisyon durumu: " + req.Status);
                session.Status = req.Status;
                if (req.Status == "SENT_TO_KITCHEN")
                    foreach (var line in session.Lines.Where(l => l.KitchenStatus is null))
                        line.KitchenStatus = "WAITING";
                return null;
            }));
        app.MapPost(RestaurantApi + "/sessions/{id}/move", (string id, MoveRestaurantSessionRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                var table = db.Tables.FirstOrDefault(t => t.Id == req.TableId);
                if (table is null)
                    return Error(404, "Masa bulunamadı.");
                if (db.ActiveSessionOf(table.Id) is not null)
                    return Error(409, table.Name + " dolu; adisyonları birleştirin.");
                session.Table = table;
                return null;
            }));
        app.MapPost(RestaurantApi + "/sessions/{id}/merge", (string id, MergeRestaurantSessionRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                var target = db.RestaurantSessions.FirstOrDefault(s => s.Id == req.TargetSessionId && Store.IsActive(s));
                if (target is null || target == session)
                    return Error(400, "Birleştirilecek başka bir açık adisyon seçin.");
                target.Lines.AddRange(session.Lines);
                target.GuestCount += session.GuestCount;
                session.Lines.Clear();
                session.Status = "MERGED";
                Store.Recalculate(session);
                return Results.Ok(Store.Recalculate(target));
            }));
        app.MapPost(RestaurantApi + "/sessions/{id}/close", (string id, CloseRestaurantSessionRequest req, Store db) =>
            OnActiveSession(db, id, session =>
            {
                if (session.Lines.Count == 0)
                    return Error(400, "Boş adisyon kapatılamaz.");
                var doc = db.AddRestaurantSale(Store.Recalculate(session), req.PaymentMethod, req.CashRegisterId, draft: false);
                session.Status = "CLOSED";
                return Results.Ok(doc);
            }));

        app.MapGet(RestaurantApi + "/kitchen", (Store db) => db.RestaurantSessions.Where(Store.IsActive)
            .SelectMany(s => s.Lines.Where(l => l.KitchenStatus is "WAITING" or "PREPARING").Select(l => KitchenItem(s, l)))
            .ToList());
        app.MapPut(RestaurantApi + "/kitchen/{lineId}/status", (string lineId, KitchenLineStatusRequest req, Store db) =>
        {
            if (req.Status is not ("WAITING" or "PREPARING" or "READY"))
                return Error(400, "Geçersiz mutfak durumu: " + req.Status);
            var session = db.RestaurantSessions.FirstOrDefault(s => Store.IsActive(s) && s.Lines.Any(l => l.Id == lineId));
            if (session is null)
                return Error(404, "Mutfak satırı bulunamadı.");
            var line = session.Lines.First(l => l.Id == lineId);
            line.KitchenStatus = req.Status;
            return Results.Ok(KitchenItem(session, line));
        });

        app.MapGet(RestaurantApi + "/platform-orders", (string? status, Store db) => db.PlatformOrders
            .Where(o => string.IsNullOrEmpty(status) || o.Status == status)
            .OrderByDescending(o => o.CreatedAt)
            .ToList());
        app.MapPost(RestaurantApi + "/platform-orders/{id}/retry", (string id, RetryPlatformOrderRequest req, Store db) =>
        {
            var order = db.PlatformOrders.FirstOrDefault(o => o.Id == id);
            if (order is null)
                return Error(404, "Platform siparişi bulunamadı.");
            if (order.Status == "PROCESSED")
                return Error(409, "Sipariş zaten aktarıldı: " + order.Message);
            if (req.Mode is not ("SALE" or "SESSION" or "DRAFT"))
                return Error(400, "Geçersiz aktarım türü: " + req.Mode);
            var tab = new RestaurantSessionDto
            {
                Id = Store.NewId(), Source = order.Source, GuestCount = 1, Notes = $"{order.Source} siparişi {order.ExternalOrderId}"
            };
            foreach (var line in order.Lines)
            {
                var item = db.MappedItem(order.Source, line.ExternalProductId);
                if (item is null)
                {
                    order.Message = $"Eşlenmemiş ürün: {line.Name} ({line.ExternalProductId}). Ürün eşlemesini ERP'de Platformlar ekranından yapın.";
                    return Error(422, order.Message);
                }

                tab.Lines.Add(new RestaurantSessionLineDto
                {
                    Id = Store.NewId(), ItemId = item.Id, ItemName = item.Name, Unit = item.Unit, Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice, TaxRate = item.VatRate
                });
            }

            Store.Recalculate(tab);
            if (req.Mode == "SESSION")
            {
                db.RestaurantSessions.Add(tab);
                order.Message = "Adisyon açıldı.";
            }
            else
            {
                var doc = db.AddRestaurantSale(tab, order.PaymentMethod, req.CashRegisterId, draft: req.Mode == "DRAFT");
                order.Message = (req.Mode == "DRAFT" ? "Taslak " : "Satış ") + doc.DocumentNumber;
            }

            order.Status = "PROCESSED";
            return Results.Ok(order);
        });

        app.MapGet("/api/v1/platforms", (Store db) => db.Platforms);
        app.MapPost("/api/v1/platforms", (ExternalPlatformRequest req, Store db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Type))
                return Error(400, "Platform adı ve türü gerekli.");
            // No marketplace is called here, so the API key and secret are not kept.
            var platform = new ExternalPlatformDto { Id = Store.NewId(), Name = req.Name.Trim(), Type = req.Type };
            db.Platforms.Add(platform);
            return Results.Ok(platform);
        });
        app.MapGet("/api/v1/platforms/{id}/mappings", (string id, Store db) =>
            db.PlatformMappings.Where(m => m.PlatformId == id).ToList());
        app.MapPost("/api/v1/platforms/{id}/mappings", (string id, PlatformMappingRequest req, Store db) =>
        {
            var item = db.FindItem(req.ItemId);
            if (db.Platforms.All(p => p.Id != id) || item is null)
                return Error(404, "Platform veya ürün bulunamadı.");
            var externalId = req.ExternalItemId?.Trim() ?? "";
            if (externalId.Length == 0)
                return Error(400, "Platform ürün kodu gerekli.");
            db.PlatformMappings.RemoveAll(m => m.PlatformId == id && m.ExternalItemId == externalId);
            var mapping = new PlatformMappingDto
            {
                Id = Store.NewId(), PlatformId = id, ExternalItemId = externalId, ItemId = item.Id, ItemCode = item.Code, ItemName = item.Name
            };
            db.PlatformMappings.Add(mapping);
            return Results.Ok(mapping);
        });
    }
}
