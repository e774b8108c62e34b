/*
 * Generates random chart candles locally instead of calling the API; interval and cancellation are
 * ignored.
 */
using Hts.App.Mock;
using ScottPlot;

namespace Hts.App.Services;

/// <summary>인메모리 mock 구현 — Mock과 동일하게 난수 생성기로 차트용 봉을 만듭니다.</summary>
public sealed class MockChartCandlesSource : IChartCandlesSource
{
    public Task<List<MockCandle>> GetCandlesAsync(
        string stCode,
        string interval,
        TimeSpan span,
        int count,
        CancellationToken cancellationToken = default)
        => GetCandlesBeforeAsync(stCode, interval, span, count, DateTimeOffset.Now, cancellationToken);

    public Task<List<MockCandle>> GetCandlesBeforeAsync(
        string stCode,
        string interval,
        TimeSpan span,
        int count,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default)
    {
        // The end instant is converted to local wall-clock time before generation, so UTC and
        // local offsets mark the same point.
        var candles = MockData.GenerateCandles(stCode, count, span, toUtc.LocalDateTime);
        return Task.FromResult(candles);
    }
}
