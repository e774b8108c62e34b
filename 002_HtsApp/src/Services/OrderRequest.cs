namespace Hts.App.Services;

/// <summary>주문 의도.</summary>
public sealed record OrderRequest(
    string StCode,
    string StName,
    bool IsBuy,
    bool IsMarket,
    decimal Price,
    decimal Quantity,
    int Leverage,
    decimal? Amount = null);
