/*
 * Report reads; the range dates are sent in the sortable "s" form with the invariant culture and
 * no time zone part.
 */
using System.Globalization;
using BridaVex.Shared.Models;

namespace BridaVex.Shared.Services;

public sealed partial class ApiClient
{
    public Task<PosReportDto> GetPosReportRangeAsync(DateTime from, DateTime to) =>
        GetAsync<PosReportDto>(string.Create(CultureInfo.InvariantCulture, $"/api/v1/reports/pos?from={from:s}&to={to:s}"));

    public Task<List<StockBalanceDto>> GetStockBalancesAsync(int take) =>
        GetAsync<List<StockBalanceDto>>($"/api/v1/stock/balances?take={take}");
}
