namespace BridaVex.Shared.Models;

public sealed class PartyDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string? TaxNumber { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
}

/// <summary>One line of a party's account: a document (debit or credit) or a payment on it.</summary>
public sealed class PartyMovementDto
{
    public DateTime Date { get; set; }
    public string PartyTitle { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public double Debit { get; set; }
    public double Credit { get; set; }
    /// <summary>Running balance of the party after this line; positive = the party owes.</summary>
    public double Balance { get; set; }
}

public sealed class ImportResult
{
    public int Imported { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public string? Message { get; set; }
}
