// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

/// <summary>
/// Back-office paths: stock movements, orders, dispatches, purchases, conversion and cancel, company
/// settings, units,
/// e-invoice accounts, e-document send and the incoming e-invoice box. The e-invoice provider is
/// not here: sending numbers the document from the stored account, the inbox yields the
/// "incomingInvoices" of seed.json once.
/// </summary>
public static partial class StubServer
{
    private static void MapErp(WebApplication app)
    {
        app.MapPost("/api/v1/stock/movements", (StockMovementRequest req, Store db) =>
        {
            var item = db.FindItem(req.ItemId);
            if (item is null)
                return Error(404, "Ürün bulunamadı.");
            if (req.Quantity <= 0)
                return Error(400, "Miktar sıfırdan büyük olmalı.");
            var key = Store.StockKey(item.Id, req.ItemVariantId);
            var inbound = req.MovementType == "IN";
            db.Stock[key] = db.Stock.GetValueOrDefault(key) + (inbound ? req.Quantity : -req.Quantity);
            return Results.Ok(new ApiMessage { Message = inbound ? "Stok girişi kaydedildi." : "Stok çıkışı kaydedildi." });
        });

        app.MapPost("/api/v1/trade/orders", (TradeDocumentRequest req, Store db) =>
            SaveTradeDocument(db, TradeDocument(db, req.Side + "_ORDER", req.PartyId, req.Notes, req.DocumentNumber, req.Lines), false, true));
        app.MapPost("/api/v1/trade/dispatches", (TradeDocumentRequest req, Store db) =>
            SaveTradeDocument(db, TradeDocument(db, req.Side + "_DISPATCH", req.PartyId, req.Notes, req.DocumentNumber, req.Lines), true,
                req.AllowNegativeStock));
        // The client's GrandTotal is net of VAT; the totals are computed again from the lines.
        app.MapPost("/api/v1/purchases", (PurchaseDocumentRequest req, Store db) =>
            SaveTradeDocument(db, TradeDocument(db, "PURCHASE", req.PartyId, req.Notes, req.DocumentNumber, req.Lines), req.UpdateStock, true));

        app.MapPost("/api/v1/trade/documents/{id}/convert", (string id, ConvertDocumentRequest req, Store db) =>
        {
            var source = db.FindDocument(id);
            if (source is null)
                return Error(404, "Belge bulunamadı.");
            var isOrder = source.DocumentType.EndsWith("_ORDER");
            if (!isOrder && !source.DocumentType.EndsWith("_DISPATCH") || req.Target == "DISPATCH" && !isOrder)
                return Error(400, "Bu belge bu türe aktarılamaz.");
            if (source.WorkflowStatus is not ("OPEN" or "PARTIAL"))
                return Error(400, "Belge açık değil.");
            var lines = db.RemainingLines(source);
            if (lines.Count == 0)
                return Error(400, "Aktarılacak satır kalmadı.");
            var side = source.DocumentType[..source.DocumentType.IndexOf('_')];
            var toDispatch = req.Target == "DISPATCH";
            var doc = new DocumentDto
            {
                DocumentType = toDispatch ? side + "_DISPATCH" : side,
                WorkflowStatus = toDispatch ? "OPEN" : null,
                Party = source.Party,
                Notes = source.DocumentNumber + " belgesinden",
                Lines = lines
            };
            // A dispatch has moved the stock already; its invoice does not move it again.
            var result = SaveTradeDocument(db, doc, toDispatch || isOrder, req.AllowNegativeStock);
            // Refused (stock): the new document got no id.
            if (string.IsNullOrEmpty(doc.Id))
                return result;
            db.DerivedFrom[doc.Id] = source.Id;
            source.WorkflowStatus = "COMPLETED";
            return result;
        });

        app.MapPost("/api/v1/trade/documents/{id}/cancel", (string id, CancelDocumentRequest req, Store db) =>
        {
            var doc = db.FindDocument(id);
            if (doc is null)
                return Error(404, "Belge bulunamadı.");
            if (doc.WorkflowStatus == "CANCELLED")
                return Error(400, "Belge zaten iptal edilmiş.");
            var moved = db.MovedStock(doc);
            if (moved && !req.AllowNegativeStock && db.StockShortage(doc, -1) is { } name)
                return Error(400, $"İptal stoku eksiye düşürür: {name}");
            if (moved)
                db.MoveStock(doc, -1);
            doc.WorkflowStatus = "CANCELLED";
            // The order or dispatch it came from is open again for what is now left of it.
            if (db.DerivedFrom.TryGetValue(doc.Id, out var sourceId) && db.FindDocument(sourceId) is { } source)
                source.WorkflowStatus = db.RemainingLines(source).Sum(l => l.Quantity) < source.Lines.Sum(l => l.Quantity) ? "PARTIAL" : "OPEN";
            return Results.Ok(doc);
        });

        // Sections posted replace the stored ones; sections not posted stay.
        app.MapPut("/api/v1/companies/current", (CompanyUpdateRequest req, Store db) =>
        {
            if (req.Settings is not { ValueKind: JsonValueKind.Object } posted)
                return Error(400, "Ayarlar bir JSON nesnesi olmalı.");
            var settings = db.Company.Settings is { ValueKind: JsonValueKind.Object } stored ? JsonObject.Create(stored)! : new JsonObject();
            foreach (var section in posted.EnumerateObject())
                settings[section.Name] = JsonNode.Parse(section.Value.GetRawText());
            db.Company.Settings = JsonSerializer.SerializeToElement(settings);
            return Results.Ok(db.Company);
        });

        app.MapGet("/api/v1/units", (bool? includeInactive, Store db) =>
            db.Units.Where(u => includeInactive == true || u.IsActive).ToList());
        app.MapPost("/api/v1/units", (UnitDefinitionRequest req, Store db) => SaveUnit(db, null, req));
        app.MapPut("/api/v1/units/{id}", (string id, UnitDefinitionRequest req, Store db) => SaveUnit(db, id, req));

        app.MapGet("/api/v1/invoice-integrators", (Store db) => db.Integrators);
        app.MapPost("/api/v1/invoice-integrators", (InvoiceIntegratorRequest req, Store db) =>
        {
            var account = new InvoiceIntegratorConfigDto { Id = Store.NewId() };
            db.Integrators.Add(account);
            return Results.Ok(CopyIntegrator(req, account));
        });
        app.MapPut("/api/v1/invoice-integrators/{id}", (string id, InvoiceIntegratorRequest req, Store db) =>
            db.Integrators.FirstOrDefault(i => i.Id == id) is { } account
                ? Results.Ok(CopyIntegrator(req, account))
                : Error(404, "Entegratör ayarı bulunamadı."));
        app.MapDelete("/api/v1/invoice-integrators/{id}", (string id, Store db) =>
            db.Integrators.RemoveAll(i => i.Id == id) > 0
                ? Results.Ok(new ApiMessage { Message = "Silindi." })
                : Error(404, "Entegratör ayarı bulunamadı."));
        app.MapPost("/api/v1/invoice-integrators/{id}/test", (string id, Store db) =>
        {
            var account = db.Integrators.FirstOrDefault(i => i.Id == id);
            if (account is null)
                return Error(404, "Entegratör ayarı bulunamadı.");
            if (string.IsNullOrWhiteSpace(account.ApiKey) || string.IsNullOrWhiteSpace(account.ApiSecret))
                return Error(400, "Kullanıcı adı veya şifre eksik.");
            if (!Uri.TryCreate(account.BaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                return Error(400, "Entegratör adresi geçersiz: " + account.BaseUrl);
            return Results.Ok(new ApiMessage { Message = $"Giriş başarılı: {account.ApiKey} ({Store.ExtraValue(account, "environment", "test")})" });
        });

        app.MapPost("/api/v1/documents/{id}/edonusum/send", (string id, EdonusumSendRequest req, Store db) =>
        {
            var doc = db.FindDocument(id);
            if (doc is null)
                return Error(404, "Belge bulunamadı.");
            if (doc.DocumentType != "SALES" || doc.WorkflowStatus == "CANCELLED")
                return Error(400, "Yalnız geçerli satış belgeleri gönderilir.");
            if (!string.IsNullOrEmpty(doc.GibUuid))
                return Error(409, $"Belge zaten gönderildi ({doc.EdonusumType}).");
            var account = db.ActiveIntegrator();
            if (account is null)
                return Error(400, "Doğan e-Dönüşüm ayarı yok: Ayarlar → e-Dönüşüm hesabı.");
            var taxNumber = doc.Party?.TaxNumber?.Trim() ?? "";
            // Without a forced type a company (10-digit tax number) gets an e-invoice, anyone else an e-archive invoice.
            var type = req.ForceType ?? (taxNumber.Length == 10 && taxNumber.All(char.IsAsciiDigit) ? "EFATURA" : "EARSIV");
            if (type == "EFATURA" && taxNumber.Length is not (10 or 11))
                return Error(400, "e-Fatura için alıcının VKN/TCKN bilgisi gerekli.");
            var invoiceId = db.NextInvoiceId(type == "EFATURA"
                ? Store.ExtraValue(account, "efaturaSeri", "EFN")
                : Store.ExtraValue(account, "earsivSeri", "EAN"));
            doc.EdonusumType = type;
            doc.EdonusumStatus = "SENT";
            doc.GibUuid = Guid.NewGuid().ToString();
            doc.GibEnvelopeId = type == "EFATURA" ? Guid.NewGuid().ToString() : null;
            doc.SentAt = DateTime.Now;
            return Results.Ok(new EdonusumSendResult { EdonusumType = type, InvoiceId = invoiceId, Uuid = doc.GibUuid, Document = doc });
        });

        app.MapPost("/api/v1/edonusum/inbox/pull", (EdonusumInboxPullRequest req, Store db) =>
        {
            if (db.ActiveIntegrator() is null)
                return Error(400, "Doğan e-Dönüşüm ayarı yok: Ayarlar → e-Dönüşüm hesabı.");
            var incoming = db.SeedList<DocumentDto>("incomingInvoices");
            var result = new EdonusumInboxPullResult { Fetched = incoming.Count };
            foreach (var doc in incoming)
            {
                if (!req.CreateDocuments || db.Documents.Any(d => d.GibUuid == doc.GibUuid))
                {
                    result.Skipped++;
                    continue;
                }

                // The sender becomes a party unless one has its tax number already.
                var sender = doc.Party!;
                doc.Party = db.Parties.FirstOrDefault(p => p.TaxNumber == sender.TaxNumber) ?? AddParty(db, sender);
                doc.DocumentType = "PURCHASE";
                doc.EdonusumType = "EFATURA";
                doc.EdonusumStatus = "RECEIVED";
                db.AddDocument(doc, false);
                db.NoStockDocuments.Add(doc.Id);
                result.Created++;
            }

            return Results.Ok(result);
        });
    }

    private static PartyDto AddParty(Store db, PartyDto party)
    {
        party.Id = Store.NewId();
        party.Code = db.NextNumber("C");
        db.Parties.Add(party);
        return party;
    }

    /// <summary>Prices of orders, dispatches and purchases are net of VAT.</summary>
    private static DocumentDto TradeDocument(Store db, string type, string? partyId, string? notes, string? number,
        IEnumerable<TradeLineRequest> lines) => new()
    {
        DocumentType = type,
        WorkflowStatus = type.Contains('_') ? "OPEN" : null,
        Party = db.FindParty(partyId),
        Notes = notes,
        DocumentNumber = number ?? "",
        Lines = lines.Select(l => new DocumentLineDto
        {
            ItemId = l.ItemId, ItemVariantId = l.ItemVariantId, Item = db.FindItem(l.ItemId), Unit = l.Unit, Quantity = l.Quantity,
            UnitPrice = l.UnitPrice, TaxRate = l.TaxRate, PriceIncludesVat = false, DiscountPercent = l.DiscountPercent
        }).ToList()
    };

    private static IResult SaveTradeDocument(Store db, DocumentDto doc, bool moveStock, bool allowNegativeStock)
    {
        if (doc.Lines.Count == 0)
            return Error(400, "En az bir satır gerekli.");
        if (doc.Lines.FirstOrDefault(l => l.Item is null) is { } unknown)
            return Error(400, "Ürün bulunamadı: " + unknown.ItemId);
        if (doc.Lines.Any(l => l.Quantity <= 0))
            return Error(400, "Miktar sıfırdan büyük olmalı.");
        if (moveStock && !allowNegativeStock && db.StockShortage(doc, +1) is { } name)
            return Error(400, "Yetersiz stok: " + name);
        db.AddDocument(doc, moveStock);
        if (!moveStock)
            db.NoStockDocuments.Add(doc.Id);
        return Results.Ok(doc);
    }

    private static IResult SaveUnit(Store db, string? id, UnitDefinitionRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Code))
            return Error(400, "Birim kodu gerekli.");
        if (db.Units.Any(u => u.Id != id && string.Equals(u.Code, req.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Error(409, $"{req.Code} kodlu birim zaten var.");
        var unit = id is null ? new UnitDefinitionDto { Id = Store.NewId() } : db.Units.FirstOrDefault(u => u.Id == id);
        if (unit is null)
            return Error(404, "Birim bulunamadı.");
        if (id is null)
            db.Units.Add(unit);
        unit.Code = req.Code.Trim();
        unit.Name = string.IsNullOrWhiteSpace(req.Name) ? unit.Code : req.Name.Trim();
        unit.Kind = req.Kind;
        unit.Decimals = req.Decimals;
        unit.IsActive = req.IsActive;
        return Results.Ok(unit);
    }

    /// <summary>ExtraConfig arrives as an object and is kept, and answered, as JSON text.</summary>
    private static InvoiceIntegratorConfigDto CopyIntegrator(InvoiceIntegratorRequest req, InvoiceIntegratorConfigDto account)
    {
        account.Provider = req.Provider;
        account.BaseUrl = req.BaseUrl;
        account.ApiKey = req.ApiKey;
        account.ApiSecret = req.ApiSecret;
        account.ExtraConfig = req.ExtraConfig is null ? null : JsonSerializer.Serialize(req.ExtraConfig);
        account.IsActive = req.IsActive;
        return account;
    }
}
