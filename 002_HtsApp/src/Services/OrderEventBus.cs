using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>
/// 주문/체결 이벤트와 계좌 새로고침 요청을 패널·알림 서비스에 전달하는 버스.
/// </summary>
public sealed class OrderEventBus
{
    /// <summary>An order event from the order-event socket.</summary>
    public event EventHandler<OrderEventMessage>? Received;

    /// <summary>A panel asked the account views to reload (after an order, amend or cancel).</summary>
    public event EventHandler? RefreshRequested;

    /// <summary>Hands an order event to every listener; the live socket bridge calls this.</summary>
    public void Publish(OrderEventMessage message) => Received?.Invoke(this, message);

    public void RequestRefresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);
}
