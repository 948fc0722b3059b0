using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

public sealed partial class ApiClient
{
    public Task<PosReportDto> GetPosReportRangeAsync(DateTime from, DateTime to) =>
        GetAsync<PosReportDto>($"/api/v1/reports/pos?from={from:yyyy-MM-ddTHH:mm:ss}&to={to:yyyy-MM-ddTHH:mm:ss}");

    public Task<List<StockBalanceDto>> GetStockBalancesAsync(int take) =>
        GetAsync<List<StockBalanceDto>>($"/api/v1/stock/balances?take={take}");
}
