namespace BridaVex.Shared.Models;

public sealed class PartyDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
}
