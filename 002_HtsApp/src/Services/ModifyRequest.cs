namespace Hts.App.Services;

/// <summary>주문번호 기반 정정 의도.</summary>
public sealed record ModifyRequest(
    string OrderCode,
    string StCode,
    bool IsBuy,
    decimal Price,
    decimal Quantity);
