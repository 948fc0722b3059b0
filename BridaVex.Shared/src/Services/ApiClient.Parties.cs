/*
 * Party records go through create, update by escaped id, delete, and a list of movement lines
 * across parties.
 */
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

public sealed partial class ApiClient
{
    public Task<PartyDto> CreatePartyAsync(PartyDto party) => PostAsync<PartyDto>("/api/v1/parties", party);

    public Task<PartyDto> UpdatePartyAsync(string id, PartyDto party) =>
        PutAsync<PartyDto>("/api/v1/parties/" + Uri.EscapeDataString(id), party);

    public Task DeletePartyAsync(string id) => DeleteAsync("/api/v1/parties/" + Uri.EscapeDataString(id));

    /// <summary>
    /// The route takes no party id, so each line names its party through PartyTitle.
    /// </summary>
    public Task<List<PartyMovementDto>> GetPartyMovementsAsync() =>
        GetAsync<List<PartyMovementDto>>("/api/v1/parties/movements");
}
