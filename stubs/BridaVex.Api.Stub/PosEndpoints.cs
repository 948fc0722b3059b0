// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
// The fiscal device is not emulated: a sale waits for it only when its register has an active
// device, and the device never reports on its own.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    private sealed record NoteRequest(string? Note);

    private static DocumentLineDto SaleLine(string itemId, string? variantId, string? unit, double quantity, double unitPrice,
        double taxRate, bool priceIncludesVat, double discountPercent) => new()
    {
        ItemId = itemId,
        ItemVariantId = string.IsNullOrEmpty(variantId) ? null : variantId,
        Unit = string.IsNullOrEmpty(unit) ? null : unit,
        Quantity = quantity,
        UnitPrice = unitPrice,
        TaxRate = taxRate,
        PriceIncludesVat = priceIncludesVat,
        DiscountPercent = discountPercent
    };

    private static bool Is(DocumentDto doc, string status) => doc.WorkflowStatus == status;

    /// <summary>Runs a fiscal action on a sale document; unknown ids give 404.</summary>
    private static IResult OnSale(Store db, string id, Func<DocumentDto, IResult> action) =>
        db.FindDocument(id) is { } doc ? action(doc) : Error(404, "Belge bulunamadı.");

    private static void MapPos(WebApplication app)
    {
        app.MapPost("/api/v1/sales", (SaleCreateRequest req, Store db) =>
        {
            if (req.Lines.Count == 0)
                return Error(400, "Sepet boş.");
            if (req.Lines.FirstOrDefault(l => db.FindItem(l.ItemId) is null) is { } unknown)
                return Error(400, $"Ürün bulunamadı: {unknown.ItemId}");
            var party = db.Parties.FirstOrDefault(p => p.Id == req.PartyId);
            if (req.OpenAccountDocument && party is null)
                return Error(400, "Açık hesap satışı için cari seçin.");
            var payments = req.Payments is { Count: > 0 }
                ? req.Payments
                : [new() { PaymentMethod = "CASH", Amount = req.CashAmount }, new() { PaymentMethod = "CARD", Amount = req.CardAmount }];
            var deviceId = db.ActiveFiscalDeviceId(req.CashRegisterId, null);
            var doc = new DocumentDto
            {
                DocumentType = "SALES",
                IsReturn = req.IsReturn,
                Party = party,
                Discount = req.Discount,
                WorkflowStatus = deviceId is null ? null : "PENDING_FISCAL",
                Lines = req.Lines.Select(l => SaleLine(l.ItemId, l.ItemVariantId, l.Unit, l.Quantity, l.UnitPrice, l.TaxRate,
                    l.PriceIncludesVat, l.DiscountPercent)).ToList(),
                Payments = payments.Where(p => p.Amount > 0)
                    .Select(p => new DocumentPaymentDto { PaymentMethod = p.PaymentMethod, Amount = p.Amount }).ToList()
            };
            Store.Recalculate(doc);
            if (!req.OpenAccountDocument && doc.PaidTotal + 0.009 < doc.GrandTotal)
                return Error(400, $"Eksik ödeme: {doc.RemainingTotal:N2} kaldı.");
            db.AddDocument(doc, moveStock: true);
            db.SaleCashRegisters[doc.Id] = req.CashRegisterId;
            if (deviceId is not null)
                doc.PaymentStatus = "PENDING";
            return Results.Ok(new CreateSaleResponse
            {
                DocumentId = doc.Id,
                ReceiptNo = doc.DocumentNumber,
                FiscalStatus = deviceId is null ? "NO_DEVICE" : "PENDING",
                FinalPaymentStatus = doc.PaymentStatus,
                FiscalDeviceId = deviceId,
                TotalAmount = doc.GrandTotal
            });
        });
        app.MapPost("/api/v1/sales/{id}/open-account", (string id, NoteRequest req, Store db) => OnSale(db, id, doc =>
        {
            doc.Notes = req.Note;
            return Results.Ok(new ApiMessage { Message = $"Açık hesaba kaydedildi: {doc.Party?.Title} · kalan {doc.RemainingTotal:N2}." });
        }));
        app.MapGet("/api/v1/sales/pending", (Store db) =>
            db.Documents.Where(d => d.DocumentType == "SALES" && !Is(d, "CANCELLED")
                                    && (Is(d, "PENDING_FISCAL") || Is(d, "FISCAL_FAILED") || d.RemainingTotal > 0.009))
                .OrderByDescending(d => d.CreatedAt).ToList());

        // Sale document of the ERP invoice screen and the POS second checkout path.
        app.MapPost("/api/v1/documents/sales", (SaleRequest req, Store db) =>
        {
            if (req.Lines.Count == 0)
                return Error(400, "Satır yok.");
            var party = db.Parties.FirstOrDefault(p => p.Id == req.PartyId);
            if (req.OnAccount && party is null)
                return Error(400, "Açık hesap satışı için cari seçin.");
            var doc = db.AddDocument(new DocumentDto
            {
                DocumentType = "SALES",
                IsReturn = req.IsReturn,
                Party = party,
                Notes = req.Notes,
                Discount = req.Discount,
                WorkflowStatus = req.DeferFiscal ? "PENDING_FISCAL" : null,
                Lines = req.Lines.Select(l => SaleLine(l.ItemId, l.ItemVariantId, l.Unit, l.Quantity, l.UnitPrice, l.TaxRate,
                    l.PriceIncludesVat, l.DiscountPercent)).ToList(),
                Payments = (req.Payments ?? []).Select(p => new DocumentPaymentDto { PaymentMethod = p.PaymentMethod, Amount = p.Amount }).ToList()
            }, moveStock: true);
            db.SaleCashRegisters[doc.Id] = req.CashRegisterId;
            if (req.DeferFiscal)
                doc.PaymentStatus = "PENDING";
            return Results.Ok(doc);
        });

        // Fiscal state of a sale: sent, synced with the device, confirmed by the cashier, resent, cancelled.
        app.MapPost("/api/v1/sales/{id}/fiscal", (string id, FiscalSaleRequest req, Store db) => OnSale(db, id, doc =>
        {
            if (db.ActiveFiscalDeviceId(req.CashRegisterId ?? db.SaleCashRegisters.GetValueOrDefault(id), req.FiscalDeviceId) is null)
                return Results.Ok(new FiscalSaleResult { Success = false, ErrorMessage = "Kasaya bağlı aktif mali cihaz yok — satış kaydedildi, fiş yazdırılamadı." });
            doc.WorkflowStatus = "PENDING_FISCAL";
            doc.PaymentStatus = "PENDING";
            return Results.Ok(new FiscalSaleResult { Success = true, Pending = true, FiscalData = new FiscalData { Pending = true } });
        }));
        app.MapPost("/api/v1/sales/{id}/fiscal/sync", (string id, Store db) => OnSale(db, id, doc =>
        {
            if (Is(doc, "PENDING_FISCAL") && db.ActiveFiscalDeviceId(db.SaleCashRegisters.GetValueOrDefault(id), null) is null)
            {
                doc.WorkflowStatus = "FISCAL_FAILED";
                doc.PaymentStatus = "FAILED";
            }

            return Results.Ok(doc);
        }));
        app.MapPost("/api/v1/sales/{id}/fiscal/confirm-paid", (string id, Store db) => OnSale(db, id, doc =>
        {
            if (Is(doc, "CANCELLED"))
                return Error(409, "Belge iptal edilmiş.");
            doc.WorkflowStatus = "COMPLETED";
            doc.PaymentStatus = "PAID";
            return Results.Ok(doc);
        }));
        app.MapPost("/api/v1/sales/{id}/fiscal/resend", (string id, Store db) => OnSale(db, id, doc =>
        {
            if (Is(doc, "COMPLETED") || Is(doc, "CANCELLED"))
                return Error(409, "Belge kapanmış; cihaza yeniden gönderilemez.");
            if (db.ActiveFiscalDeviceId(db.SaleCashRegisters.GetValueOrDefault(id), null) is null)
                return Error(409, "Kasaya bağlı aktif mali cihaz yok.");
            doc.WorkflowStatus = "PENDING_FISCAL";
            doc.PaymentStatus = "PENDING";
            return Results.Ok(doc);
        }));
        app.MapPost("/api/v1/sales/{id}/fiscal/cancel", (string id, Store db) => OnSale(db, id, doc =>
        {
            if (Is(doc, "COMPLETED"))
                return Error(409, "Tamamlanmış satış iptal edilemez.");
            if (!Is(doc, "CANCELLED"))
            {
                doc.WorkflowStatus = "CANCELLED";
                doc.PaymentStatus = "CANCELLED";
                db.MoveStock(doc, -1);
            }

            return Results.Ok(doc);
        }));

        app.MapPost("/api/v1/shifts/ensure", (ShiftRequest req, Store db) =>
        {
            var shift = db.Shifts.FirstOrDefault(s => s.ClosedAt is null && s.CashRegisterId == req.CashRegisterId);
            if (shift is null)
            {
                shift = new ShiftDto { Id = Store.NewId(), CashRegisterId = req.CashRegisterId, OpenedAt = DateTime.UtcNow, OpeningCash = req.OpeningCash ?? 0 };
                db.Shifts.Add(shift);
            }

            return shift;
        });
        app.MapPost("/api/v1/shifts/{id}/close", (string id, ShiftRequest req, Store db) =>
        {
            var shift = db.Shifts.FirstOrDefault(s => s.Id == id);
            if (shift is null)
                return Error(404, "Vardiya bulunamadı.");
            if (shift.ClosedAt is not null)
                return Error(409, "Vardiya zaten kapalı.");
            shift.ClosedAt = DateTime.UtcNow;
            shift.ClosingCash = req.ClosingCash;
            return Results.Ok(shift);
        });

        app.MapGet("/api/v1/pos/quick-buttons", (Store db) => db.QuickButtonGroups.OrderBy(g => g.SortOrder).Select(g =>
        {
            g.Buttons = g.Buttons.OrderBy(b => b.SortOrder).ToList();
            foreach (var b in g.Buttons)
            {
                b.Item = db.FindItem(b.ItemId);
                b.ItemVariant = b.Item?.Variants.FirstOrDefault(v => v.Id == b.ItemVariantId);
            }

            return g;
        }).ToList());
        app.MapPost("/api/v1/pos/quick-buttons/{groupId}", (string groupId, PosQuickButtonDto req, Store db) =>
        {
            var group = db.QuickButtonGroups.FirstOrDefault(g => g.Id == groupId);
            if (group is null)
                return Error(404, "Hızlı tuş grubu bulunamadı.");
            var item = db.FindItem(req.ItemId);
            if (item is null || (!string.IsNullOrEmpty(req.ItemVariantId) && item.Variants.All(v => v.Id != req.ItemVariantId)))
                return Error(400, "Ürün bulunamadı.");
            var button = new PosQuickButtonDto
            {
                Id = Store.NewId(),
                Label = string.IsNullOrWhiteSpace(req.Label) ? item.Name : req.Label.Trim(),
                SortOrder = group.Buttons.Select(b => b.SortOrder).DefaultIfEmpty(0).Max() + 1,
                RowSpan = Math.Max(1, req.RowSpan),
                ColSpan = Math.Max(1, req.ColSpan),
                ItemId = item.Id,
                ItemVariantId = string.IsNullOrEmpty(req.ItemVariantId) ? null : req.ItemVariantId,
                Item = item,
                ItemVariant = item.Variants.FirstOrDefault(v => v.Id == req.ItemVariantId)
            };
            group.Buttons.Add(button);
            return Results.Ok(button);
        });

        app.MapGet("/api/v1/companies/current", (Store db) => db.Company);
    }
}
