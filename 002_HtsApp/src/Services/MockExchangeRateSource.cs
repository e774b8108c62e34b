/*
 * Returns a fixed USD and HKD quote with no update time, without any delay.
 */
using Hts.App.Mock;

namespace Hts.App.Services;

/// <summary>인메모리 mock 구현 — 고정 환율을 반환합니다.</summary>
public sealed class MockExchangeRateSource : IExchangeRateSource
{
    public Task<ExchangeRateQuote> GetUsdRateAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new ExchangeRateQuote(1400, 180, null));
}
