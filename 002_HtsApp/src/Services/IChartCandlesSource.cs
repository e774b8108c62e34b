/*
 * Async candle loading for a stock code, interval and span. GetCandlesAsync takes a count of
 * candles, and GetCandlesBeforeAsync adds a toUtc time bound for earlier candles; both return
 * mutable lists.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Hts.App.Mock;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IChartCandlesSource
{
    Task<System.Collections.Generic.List<MockCandle>> GetCandlesAsync(
        string stCode, string interval, TimeSpan span, int count,
        System.Threading.CancellationToken cancellationToken = default);

    Task<System.Collections.Generic.List<MockCandle>> GetCandlesBeforeAsync(
        string stCode, string interval, TimeSpan span, int count, DateTimeOffset toUtc,
        System.Threading.CancellationToken cancellationToken = default);
}
