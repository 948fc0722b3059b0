using System.Text.Json;
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

/// <summary>Sales, fiscal device state, shifts, quick buttons and the company record.</summary>
public sealed partial class ApiClient
{
    private static string SalePath(string id, string action) => $"/api/v1/sales/{Uri.EscapeDataString(id)}/{action}";

    /// <summary>Stores a sale document; the answer carries at least "id" and "documentNumber".</summary>
    public Task<JsonElement> CreateSaleAsync(SaleRequest request) =>
        PostAsync<JsonElement>("/api/v1/documents/sales", request);

    public Task<FiscalSaleResult> SendFiscalSaleAsync(string saleId, string? cashRegisterId, string? fiscalDeviceId) =>
        PostAsync<FiscalSaleResult>(SalePath(saleId, "fiscal"),
            new FiscalSaleRequest { CashRegisterId = cashRegisterId, FiscalDeviceId = fiscalDeviceId });

    /// <summary>Asks the server to pull the payment state of the document from its device (Ödeal/PAX).</summary>
    public Task SyncOdealDocumentAsync(string documentId, CancellationToken ct) =>
        PostAsync<DocumentDto>(SalePath(documentId, "fiscal/sync"), null, ct);

    public Task<DocumentDto> ConfirmFiscalPaidAsync(string documentId) =>
        PostAsync<DocumentDto>(SalePath(documentId, "fiscal/confirm-paid"), null);

    public Task ResendFiscalPendingAsync(string documentId) =>
        PostAsync<DocumentDto>(SalePath(documentId, "fiscal/resend"), null);

    public Task CancelFiscalPendingAsync(string documentId) =>
        PostAsync<DocumentDto>(SalePath(documentId, "fiscal/cancel"), null);

    /// <summary>Sales still waiting for payment or for the fiscal device.</summary>
    public Task<List<DocumentDto>> GetPendingDocumentsAsync() =>
        GetAsync<List<DocumentDto>>("/api/v1/sales/pending");

    /// <summary>The open shift of the cash register; a new one is opened when none is.</summary>
    public Task<ShiftDto> EnsureOpenShiftAsync(string? cashRegisterId, double? openingCash) =>
        PostAsync<ShiftDto>("/api/v1/shifts/ensure", new ShiftRequest { CashRegisterId = cashRegisterId, OpeningCash = openingCash });

    public Task CloseShiftAsync(string shiftId, double closingCash) =>
        PostAsync<ShiftDto>($"/api/v1/shifts/{Uri.EscapeDataString(shiftId)}/close", new ShiftRequest { ClosingCash = closingCash });

    public Task<List<PosQuickButtonGroupDto>> GetQuickButtonGroupsAsync() =>
        GetAsync<List<PosQuickButtonGroupDto>>("/api/v1/pos/quick-buttons");

    /// <summary>Adds a button (ItemId, ItemVariantId, Label) to the group.</summary>
    public Task<PosQuickButtonDto> AddQuickButtonAsync(string groupId, PosQuickButtonDto button) =>
        PostAsync<PosQuickButtonDto>($"/api/v1/pos/quick-buttons/{Uri.EscapeDataString(groupId)}", button);

    public Task<CompanyDto> GetCurrentCompanyAsync() => GetAsync<CompanyDto>("/api/v1/companies/current");
}
