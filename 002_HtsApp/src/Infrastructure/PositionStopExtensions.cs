using Hts.App.Mock;
using Hts.App.Services;
using Hts.Core.Api;

namespace Hts.App.Infrastructure;

/// <summary>포지션 손절·익절 설정 결과.</summary>
public sealed record PositionStopResult(bool Success);

/// <summary>
/// 체결 뒤 예약 손절·익절을 거는 데 쓰는 계좌·주문 확장 — 샘플·실연동 공통 인터페이스 멤버로 만든다.
/// </summary>
public static class PositionStopExtensions
{
    /// <summary>Refreshes the account first, so a position filled a moment ago is in the list.</summary>
    public static async Task<IReadOnlyList<MockPosition>> GetPositionsAsync(this IAccountDataSource source)
    {
        await source.RefreshAsync();
        return source.Positions;
    }

    /// <summary>
    /// Places the TP/SL on the position's order; a null amount is sent as 0 (that side not set).
    /// Server and network failures come back as Success = false.
    /// </summary>
    public static async Task<PositionStopResult> SetPositionStopAsync(
        this IOrderService orderService, MockPosition position, decimal? profit, decimal? loss,
        CancellationToken cancellationToken)
    {
        try
        {
            await orderService.PlaceStopOrderAsync(new StopOrderPlaceRequest(
                position.StCode,
                position.StName,
                // The caller picks only positions that have an order code.
                position.OrderCode!,
                position.IsBuy,
                position.Quantity,
                profit ?? 0m,
                loss ?? 0m), cancellationToken);
            return new PositionStopResult(true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            return new PositionStopResult(false);
        }
    }
}
