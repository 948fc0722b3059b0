/*
 * Back-office calls, each a single request through PostAsync, PutAsync, GetAsync, PostObjectAsync
 * or DeleteAsync. Each path is built from a fixed route, with any id escaped by
 * Uri.EscapeDataString so that slashes or spaces in an id stay one path segment. A non-success
 * answer surfaces as the ApiException from SendAsync, and nothing is cached between calls.
 */
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>Back-office calls: stock movements, trade documents, e-documents, units, the company settings.</summary>
public sealed partial class ApiClient
{
    public Task<ApiMessage> CreateStockMovementAsync(StockMovementRequest request) =>
        PostAsync<ApiMessage>("/api/v1/stock/movements", request);

    public Task<DocumentDto> CreateTradeOrderAsync(TradeDocumentRequest request) =>
        PostAsync<DocumentDto>("/api/v1/trade/orders", request);

    public Task<DocumentDto> CreateTradeDispatchAsync(TradeDocumentRequest request) =>
        PostAsync<DocumentDto>("/api/v1/trade/dispatches", request);

    public Task<DocumentDto> CreatePurchaseDocumentAsync(PurchaseDocumentRequest request) =>
        PostAsync<DocumentDto>("/api/v1/purchases", request);

    /// <summary>
    /// The conversion is posted to the source document's id, and the answer is the document the
    /// server returns.
    /// </summary>
    public Task<DocumentDto> ConvertDocumentAsync(string id, ConvertDocumentRequest request) =>
        PostAsync<DocumentDto>($"/api/v1/trade/documents/{Uri.EscapeDataString(id)}/convert", request);

    /// <summary>
    /// The bare flag is wrapped in a CancelDocumentRequest so the body is a JSON object such as
    /// {"allowNegativeStock":true}.
    /// </summary>
    public Task<DocumentDto> CancelTradeDocumentAsync(string id, bool allowNegativeStock) =>
        PostAsync<DocumentDto>($"/api/v1/trade/documents/{Uri.EscapeDataString(id)}/cancel", new CancelDocumentRequest { AllowNegativeStock = allowNegativeStock });

    /// <summary>
    /// A null forceType is sent as a null property, because the Web serializer defaults write
    /// nulls.
    /// </summary>
    public Task<EdonusumSendResult> SendEdonusumAsync(string documentId, string? forceType) =>
        PostAsync<EdonusumSendResult>($"/api/v1/documents/{Uri.EscapeDataString(documentId)}/edonusum/send", new EdonusumSendRequest { ForceType = forceType });

    public Task<EdonusumInboxPullResult> PullEdonusumInboxAsync(bool createDocuments) =>
        PostAsync<EdonusumInboxPullResult>("/api/v1/edonusum/inbox/pull", new EdonusumInboxPullRequest { CreateDocuments = createDocuments });

    public Task<List<InvoiceIntegratorConfigDto>> GetInvoiceIntegratorsAsync() =>
        GetAsync<List<InvoiceIntegratorConfigDto>>("/api/v1/invoice-integrators");

    public Task<InvoiceIntegratorConfigDto> CreateInvoiceIntegratorAsync(InvoiceIntegratorRequest request) =>
        PostAsync<InvoiceIntegratorConfigDto>("/api/v1/invoice-integrators", request);

    public Task<InvoiceIntegratorConfigDto> UpdateInvoiceIntegratorAsync(string id, InvoiceIntegratorRequest request) =>
        PutAsync<InvoiceIntegratorConfigDto>("/api/v1/invoice-integrators/" + Uri.EscapeDataString(id), request);

    /// <summary>
    /// A null body makes SendAsync send no content at all, and the answer is read as an ApiMessage.
    /// </summary>
    public Task<ApiMessage> TestInvoiceIntegratorAsync(string id) =>
        PostObjectAsync($"/api/v1/invoice-integrators/{Uri.EscapeDataString(id)}/test", null);

    /// <summary>
    /// The answer body is parsed as a JsonElement and then dropped, so only a failure status
    /// reaches the caller, as an exception.
    /// </summary>
    public Task DeleteInvoiceIntegratorAsync(string id) => DeleteAsync("/api/v1/invoice-integrators/" + Uri.EscapeDataString(id));

    /// <summary>
    /// The bool is interpolated with its ToString, giving "True" or "False" in the query.
    /// </summary>
    public Task<List<UnitDefinitionDto>> GetUnitsAsync(bool includeInactive) =>
        GetAsync<List<UnitDefinitionDto>>($"/api/v1/units?includeInactive={includeInactive}");

    public Task<UnitDefinitionDto> CreateUnitAsync(UnitDefinitionRequest request) =>
        PostAsync<UnitDefinitionDto>("/api/v1/units", request);

    public Task<UnitDefinitionDto> UpdateUnitAsync(string id, UnitDefinitionRequest request) =>
        PutAsync<UnitDefinitionDto>("/api/v1/units/" + Uri.EscapeDataString(id), request);

    /// <summary>Stores the company settings JSON as sent; the answer is the company as stored.</summary>
    public Task<CompanyDto> UpdateCurrentCompanyAsync(CompanyUpdateRequest request) =>
        PutAsync<CompanyDto>("/api/v1/companies/current", request);
}
