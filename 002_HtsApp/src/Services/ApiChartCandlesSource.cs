/*
 * Fetches chart candles from the API for a window ending at a given instant and turns them into
 * chart candles. The window starts span times count before the end. The code loses its trailing
 * month-year suffix first. The mapper then sorts the candles, trims them to count and shifts their
 * timestamps to KST.
 */
using Hts.App.Mock;
using Hts.Core.Api;
using Hts.Core.Models;
using ScottPlot;

namespace Hts.App.Services;

/// <summary>REST API 구현 — htsRealApi /api/chart/minute·day.</summary>
public sealed class ApiChartCandlesSource(HtsApiClient apiClient) : IChartCandlesSource
{
    /// <summary>
    /// Ends the window at the current UTC instant.
    /// </summary>
    public Task<List<MockCandle>> GetCandlesAsync(
        string stCode,
        string interval,
        TimeSpan span,
        int count,
        CancellationToken cancellationToken = default)
        => GetCandlesBeforeAsync(stCode, interval, span, count, DateTimeOffset.UtcNow, cancellationToken);

    public async Task<List<MockCandle>> GetCandlesBeforeAsync(
        string stCode,
        string interval,
        TimeSpan span,
        int count,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default)
    {
        // 월물 접미사(예: Z26)를 떼어낸 종목 루트 코드로 요청한다.
        var rootSymbol = ChartCandleMapper.RootSymbol(stCode);
        var toUnix = toUtc.ToUnixTimeSeconds();
        // The window length is span seconds times count, truncated to whole seconds; for 1-minute
        // candles and count 200, from is 12,000 seconds before to.
        var fromUnix = toUnix - (long)(span.TotalSeconds * count);
        var candles = await apiClient.GetChartRangeAsync(rootSymbol, fromUnix, toUnix, interval, count, cancellationToken);
        return ChartCandleMapper.ToMockCandles(candles, span, count);
    }
}

public static partial class ChartCandleMapper
{
    private static readonly TimeSpan KstOffset = TimeSpan.FromHours(9);

    /// <summary>"YDZ26"처럼 뒤에 "[월][년]" 월물 접미사가 붙은 코드에서 접미사를 떼어낸다.</summary>
    public static string RootSymbol(string stCode) => MonthYearSuffixRegex().Replace(stCode, string.Empty);

    /// <summary>Chart api는 Unix 초(UTC)로 내려주므로 KST(UTC+9)로 맞춘다.</summary>
    public static DateTime ToKst(long unixUtcSeconds)
        => DateTimeOffset.FromUnixTimeSeconds(unixUtcSeconds).ToOffset(KstOffset).DateTime;

    /// <summary>
    /// Sorts oldest first and keeps the newest count candles; surplus rows are dropped, and a
    /// shorter result passes through as it is.
    /// </summary>
    public static List<MockCandle> ToMockCandles(IReadOnlyList<ChartCandle> candles, TimeSpan span, int count)
        => candles
            .OrderBy(c => c.Timestamp)
            .TakeLast(count)
            .Select(c => new MockCandle
            {
                Ohlc = new OHLC(c.Open, c.High, c.Low, c.Close, ToKst(c.Timestamp), span),
                Volume = c.Volume,
            })
            .ToList();

    /// <summary>
    /// Matches one uppercase letter followed by two digits at the end, so "YDZ26" becomes "YD", and
    /// a code without such a suffix is unchanged.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[A-Z][0-9]{2}$")]
    private static partial System.Text.RegularExpressions.Regex MonthYearSuffixRegex();
}
