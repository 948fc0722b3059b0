/*
 * Restaurant and marketplace calls share two path helpers, so every session and platform id is
 * escaped once, in the same place. A tab's lifecycle runs through open, add or update lines,
 * status changes, move or merge, and close into a sale document, while kitchen calls address
 * single lines by the line id. Marketplace orders that failed are listed and retried through the
 * product mappings kept per platform. Most tab calls answer with the whole session, so callers can
 * redraw from the reply.
 */
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>Restaurant tables, tabs, kitchen and marketplace orders; the platforms and their product mappings.</summary>
public sealed partial class ApiClient
{
    /// <summary>
    /// The route prefix shared by the table, session, kitchen and platform-order calls.
    /// </summary>
    private const string RestaurantApi = "/api/v1/restaurant";

    /// <summary>
    /// The session id is escaped before joining, so the helper's result can take further segments
    /// such as "/lines" or "/close".
    /// </summary>
    private static string SessionPath(string sessionId) => RestaurantApi + "/sessions/" + Uri.EscapeDataString(sessionId);

    /// <summary>
    /// Platform routes sit outside the restaurant prefix, under "/api/v1/platforms".
    /// </summary>
    private static string PlatformPath(string platformId) => "/api/v1/platforms/" + Uri.EscapeDataString(platformId);

    public Task<List<RestaurantTableDto>> GetRestaurantTablesAsync() =>
        GetAsync<List<RestaurantTableDto>>(RestaurantApi + "/tables");

    public Task<RestaurantTableDto> CreateRestaurantTableAsync(RestaurantTableRequest req) =>
        PostAsync<RestaurantTableDto>(RestaurantApi + "/tables", req);

    /// <summary>"ACTIVE" gives every open tab, whatever its kitchen state.</summary>
    public Task<List<RestaurantSessionDto>> GetRestaurantSessionsAsync(string status) =>
        GetAsync<List<RestaurantSessionDto>>(RestaurantApi + "/sessions?status=" + Uri.EscapeDataString(status));

    public Task<RestaurantSessionDto> OpenRestaurantSessionAsync(OpenRestaurantSessionRequest req) =>
        PostAsync<RestaurantSessionDto>(RestaurantApi + "/sessions", req);

    public Task<RestaurantSessionDto> AddRestaurantSessionLineAsync(string sessionId, RestaurantSessionLineRequest req) =>
        PostAsync<RestaurantSessionDto>(SessionPath(sessionId) + "/lines", req);

    /// <summary>Quantity 0 removes the line.</summary>
    public Task<RestaurantSessionDto> UpdateRestaurantSessionLineAsync(string sessionId, string lineId,
        UpdateRestaurantSessionLineRequest req) =>
        PutAsync<RestaurantSessionDto>(SessionPath(sessionId) + "/lines/" + Uri.EscapeDataString(lineId), req);

    /// <summary>
    /// An explicit delete, next to the update above that also removes a line when its quantity is
    /// 0.
    /// </summary>
    public Task DeleteRestaurantSessionLineAsync(string sessionId, string lineId) =>
        DeleteAsync(SessionPath(sessionId) + "/lines/" + Uri.EscapeDataString(lineId));

    public Task<RestaurantSessionDto> UpdateRestaurantSessionStatusAsync(string sessionId, RestaurantSessionStatusRequest req) =>
        PutAsync<RestaurantSessionDto>(SessionPath(sessionId) + "/status", req);

    /// <summary>
    /// The target table travels in the body; the session id in the path stays the same.
    /// </summary>
    public Task<RestaurantSessionDto> MoveRestaurantSessionAsync(string sessionId, MoveRestaurantSessionRequest req) =>
        PostAsync<RestaurantSessionDto>(SessionPath(sessionId) + "/move", req);

    /// <summary>Moves every line of the tab into the target tab; answers the target.</summary>
    public Task<RestaurantSessionDto> MergeRestaurantSessionsAsync(string sessionId, MergeRestaurantSessionRequest req) =>
        PostAsync<RestaurantSessionDto>(SessionPath(sessionId) + "/merge", req);

    /// <summary>Turns the tab into a sale document and frees its table.</summary>
    public Task<DocumentDto> CloseRestaurantSessionAsync(string sessionId, CloseRestaurantSessionRequest req) =>
        PostAsync<DocumentDto>(SessionPath(sessionId) + "/close", req);

    public Task<List<KitchenQueueItemDto>> GetKitchenQueueAsync() =>
        GetAsync<List<KitchenQueueItemDto>>(RestaurantApi + "/kitchen");

    /// <summary>
    /// The path takes the tab line's id, which is what KitchenQueueItemDto.Id holds, not the
    /// session id.
    /// </summary>
    public Task<KitchenQueueItemDto> UpdateKitchenLineStatusAsync(string lineId, KitchenLineStatusRequest req) =>
        PutAsync<KitchenQueueItemDto>($"{RestaurantApi}/kitchen/{Uri.EscapeDataString(lineId)}/status", req);

    /// <summary>
    /// A null status leaves out the query entirely, while an empty string still sends "?status=".
    /// </summary>
    public Task<List<PlatformOrderInboxDto>> GetRestaurantPlatformOrdersAsync(string? status = null) =>
        GetAsync<List<PlatformOrderInboxDto>>(RestaurantApi + "/platform-orders"
                                              + (status is null ? "" : "?status=" + Uri.EscapeDataString(status)));

    /// <summary>Takes the order in again as a sale, a tab or a draft, through the product mappings.</summary>
    public Task<PlatformOrderInboxDto> RetryRestaurantPlatformOrderAsync(string orderId, RetryPlatformOrderRequest req) =>
        PostAsync<PlatformOrderInboxDto>($"{RestaurantApi}/platform-orders/{Uri.EscapeDataString(orderId)}/retry", req);

    public Task<List<ExternalPlatformDto>> GetExternalPlatformsAsync() =>
        GetAsync<List<ExternalPlatformDto>>("/api/v1/platforms");

    public Task<ExternalPlatformDto> CreateExternalPlatformAsync(ExternalPlatformRequest req) =>
        PostAsync<ExternalPlatformDto>("/api/v1/platforms", req);

    public Task<List<PlatformMappingDto>> GetPlatformMappingsAsync(string platformId) =>
        GetAsync<List<PlatformMappingDto>>(PlatformPath(platformId) + "/mappings");

    /// <summary>One mapping per platform and external product id: saving again replaces it.</summary>
    public Task<PlatformMappingDto> SavePlatformMappingAsync(PlatformMappingRequest req) =>
        PostAsync<PlatformMappingDto>(PlatformPath(req.PlatformId) + "/mappings", req);
}
