/*
 * Fetches trade entries for the date range given by start and end DateOnly values.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.App.Mock;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IProfitAnalysisSource
{
    Task<IReadOnlyList<MockTradeEntry>> GetTradesAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);
}
