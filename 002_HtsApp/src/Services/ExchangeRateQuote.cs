namespace Hts.App.Services;

/// <summary>원화 기준 환율(USD·HKD)과 갱신 시각.</summary>
public sealed record ExchangeRateQuote(
    decimal UsdToKrw,
    decimal HkdToKrw,
    DateTime? UpdatedAt);
