// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
using BridaVex.Shared.Models;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    private static void MapParties(WebApplication app)
    {
        app.MapPost("/api/v1/parties", (PartyDto party, Store db) =>
        {
            if (string.IsNullOrWhiteSpace(party.Title))
                return Error(400, "Ünvan gerekli.");
            if (string.IsNullOrWhiteSpace(party.Code))
                party.Code = db.NextNumber("C");
            else if (db.Parties.Any(p => string.Equals(p.Code, party.Code, StringComparison.OrdinalIgnoreCase)))
                return Error(409, $"{party.Code} kodlu cari zaten var.");
            party.Id = Store.NewId();
            db.Parties.Add(party);
            return Results.Ok(party);
        });
        app.MapPut("/api/v1/parties/{id}", (string id, PartyDto party, Store db) =>
        {
            var index = db.Parties.FindIndex(p => p.Id == id);
            if (index < 0)
                return Error(404, "Cari bulunamadı.");
            if (string.IsNullOrWhiteSpace(party.Code))
                party.Code = db.Parties[index].Code;
            else if (db.Parties.Any(p => p.Id != id && string.Equals(p.Code, party.Code, StringComparison.OrdinalIgnoreCase)))
                return Error(409, $"{party.Code} kodlu cari zaten var.");
            party.Id = id;
            db.Parties[index] = party;
            // Documents carry the party as it was read; their copies follow the card.
            foreach (var doc in db.Documents.Where(d => d.Party?.Id == id))
                doc.Party = party;
            return Results.Ok(party);
        });
        app.MapDelete("/api/v1/parties/{id}", (string id, Store db) =>
            db.Parties.RemoveAll(p => p.Id == id) > 0
                ? Results.Ok(new ApiMessage { Message = "Cari silindi." })
                : Error(404, "Cari bulunamadı."));
        app.MapGet("/api/v1/parties/movements", (Store db) => PartyMovements(db));
    }

    /// <summary>
    /// Sales (and purchase returns) debit the party, purchases (and sales returns) credit it; the
    /// payments on a document go the other way. Balances run per party in date order.
    /// </summary>
    public static List<PartyMovementDto> PartyMovements(Store db)
    {
        var rows = new List<PartyMovementDto>();
        var balances = new Dictionary<string, double>();
        foreach (var doc in db.Documents.Where(d => d.Party != null && d.WorkflowStatus != "CANCELLED"
                                                    && (d.DocumentType is "SALES" or "PURCHASE")).OrderBy(d => d.CreatedAt))
        {
            var debitSide = doc.DocumentType == "SALES" != doc.IsReturn;
            var kind = doc.DocumentType == "SALES" ? "Satış" : "Alış";
            var lines = new List<PartyMovementDto>
            {
                Movement(doc, kind + (doc.IsReturn ? " iadesi" : ""), debitSide ? doc.GrandTotal : 0, debitSide ? 0 : doc.GrandTotal)
            };
            lines.AddRange(doc.Payments.Where(p => p.Amount != 0).Select(pay =>
                Movement(doc, "Tahsilat/ödeme · " + pay.PaymentMethod, debitSide ? 0 : pay.Amount, debitSide ? pay.Amount : 0)));
            foreach (var row in lines)
                row.Balance = balances[doc.Party!.Id] = Math.Round(balances.GetValueOrDefault(doc.Party!.Id) + row.Debit - row.Credit, 2);
            rows.AddRange(lines);
        }

        rows.Reverse();
        return rows;
    }

    private static PartyMovementDto Movement(DocumentDto doc, string description, double debit, double credit) => new()
    {
        Date = doc.CreatedAt,
        PartyTitle = doc.Party!.Title,
        DocumentNumber = doc.DocumentNumber,
        Description = description,
        Debit = debit,
        Credit = credit
    };
}
