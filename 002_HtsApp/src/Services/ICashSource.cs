/*
 * Async access to cash history, and to sending a cash request given an integer gubun and an
 * amount, which returns a string result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface ICashSource
{
    Task<IReadOnlyList<CashHistoryEntry>> GetHistoryAsync(CancellationToken cancellationToken = default);
    Task<string> RequestAsync(int gubun, long amount, CancellationToken cancellationToken = default);
}
