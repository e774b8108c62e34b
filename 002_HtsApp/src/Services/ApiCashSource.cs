/*
 * Passes cash history reads and deposit or withdrawal requests straight through to the shared API
 * client, returning its results unchanged.
 */
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>REST API 구현 — htsRealApi /api/cash.</summary>
public sealed class ApiCashSource(HtsApiClient apiClient) : ICashSource
{
    public async Task<IReadOnlyList<CashHistoryEntry>> GetHistoryAsync(CancellationToken cancellationToken = default)
        => await apiClient.GetCashHistoryAsync(cancellationToken);

    /// <summary>
    /// gubun and amount go to the client without any checking.
    /// </summary>
    public async Task<string> RequestAsync(int gubun, long amount, CancellationToken cancellationToken = default)
        => await apiClient.RequestCashAsync(gubun, amount, cancellationToken);
}
