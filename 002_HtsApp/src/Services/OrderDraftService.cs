namespace Hts.App.Services;

/// <summary>호가에서 고른 가격(과 퀵 주문 수량). FromAsk는 매도 호가에서 골랐는지를 뜻한다.</summary>
public sealed record OrderDraft(decimal Price, bool FromAsk, decimal Quantity);

/// <summary>
/// 호가 패널의 가격 지정·퀵 주문을 주문 패널에 전달하는 서비스.
/// </summary>
public sealed class OrderDraftService
{
    public event EventHandler<OrderDraft>? PricePickRequested;

    public event EventHandler<OrderDraft>? QuickOrderRequested;

    /// <summary>Quantity is 0: a price pick leaves the order panel's quantity alone.</summary>
    public void RequestPricePick(decimal price, bool fromAsk) =>
        PricePickRequested?.Invoke(this, new OrderDraft(price, fromAsk, 0m));

    public void RequestQuickOrder(decimal price, decimal quantity, bool fromAsk) =>
        QuickOrderRequested?.Invoke(this, new OrderDraft(price, fromAsk, quantity));
}
