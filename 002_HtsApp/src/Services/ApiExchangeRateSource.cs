/*
 * Fetches USD and HKD rates once and keeps the quote for the life of the instance.
 */
using System.Globalization;
using Hts.Core.Api;

namespace Hts.App.Services;

/// <summary>REST API 구현 — htsRealApi /api/rates. 환율은 최초 1회만 조회하고 결과를 캐싱한다.</summary>
public sealed class ApiExchangeRateSource(HtsApiClient apiClient) : IExchangeRateSource
{
    private ExchangeRateQuote? _cached;

    public async Task<ExchangeRateQuote> GetUsdRateAsync(CancellationToken cancellationToken = default)
    {
        if (_cached is not null)
        {
            return _cached;
        }

        // A failed fetch throws before anything is cached, so the next call retries.
        var rate = await apiClient.GetExchangeRateAsync(cancellationToken);
        // An update time that can't be parsed yields a null UpdatedAt instead of an error.
        DateTime? updatedAt = DateTime.TryParse(
            rate.UpdateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
        _cached = new ExchangeRateQuote(rate.Usd, rate.Hkd, updatedAt);
        return _cached;
    }
}
