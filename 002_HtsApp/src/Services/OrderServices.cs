/*
 * Two IOrderService implementations sit behind one interface, plus the TP/SL request record they
 * share. MockOrderStoreOrderService changes an in-memory MockOrderStore: placing adds a pending
 * row, modifying replaces it, cancelling removes it, and stop-order calls add or deactivate
 * StopLosses entries. Every mock call returns a fixed confirmation string whether or not a row
 * matched. ApiOrderService turns each request into an HtsApiClient DTO and returns the server's
 * string. On the API side, the IsBuy flag becomes the numeric Gbn code.
 */
using Hts.App.Mock;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>StopOrderPlaceRequest의 전용 서비스 레이어 모델입니다. (CA-3 / GR-W-01)</summary>
public sealed record StopOrderPlaceRequest(
    string StCode,
    string StName,
    string OrderCode,
    bool IsBuy,
    decimal Quantity,
    decimal ProfitAmount,
    decimal LossAmount);

/// <summary>목 주문 — MockOrderStore.PendingOrders 조작 (MockMainPage 주문 패널/하단 탭 대응).</summary>
public sealed class MockOrderStoreOrderService : IOrderService
{
    /// <summary>
    /// Every method except ClearAsync reads or changes this store's PendingOrders or StopLosses
    /// lists.
    /// </summary>
    private readonly MockOrderStore _orderStore;

    public MockOrderStoreOrderService(MockOrderStore orderStore)
    {
        _orderStore = orderStore;
    }

    /// <summary>
    /// The new row takes its order code from the store's NextOrderCode and is stamped with local
    /// time. The request's Leverage and Amount are not copied into it, and the cancellation token
    /// is never checked.
    /// </summary>
    public Task<string> PlaceAsync(OrderRequest request, CancellationToken cancellationToken = default)
    {
        _orderStore.PendingOrders.Add(new MockPendingOrder
        {
            StCode = request.StCode,
            StName = request.StName,
            IsBuy = request.IsBuy,
            IsMarket = request.IsMarket,
            Price = request.Price,
            Quantity = request.Quantity,
            Time = DateTime.Now,
            OrderCode = _orderStore.NextOrderCode(),
        });
        return Task.FromResult("주문이 접수되었습니다. (샘플)");
    }

    /// <summary>
    /// Modifying builds a fresh MockPendingOrder at the same index instead of changing the existing
    /// one. It keeps the code, symbol, side and original time, and takes the new price and
    /// quantity. IsMarket is set to false, so the row becomes a limit order at request.Price. When
    /// no row has the code, the list stays as it was and the same message is still returned.
    /// </summary>
    public Task<string> ModifyAsync(ModifyRequest request, CancellationToken cancellationToken = default)
    {
        var index = IndexOf(request.OrderCode);
        if (index >= 0)
        {
            var existing = _orderStore.PendingOrders[index];
            _orderStore.PendingOrders[index] = new MockPendingOrder
            {
                StCode = existing.StCode,
                StName = existing.StName,
                IsBuy = existing.IsBuy,
                IsMarket = false,
                Price = request.Price,
                Quantity = request.Quantity,
                Time = existing.Time,
                OrderCode = existing.OrderCode,
            };
        }
        return Task.FromResult("주문이 정정되었습니다. (샘플)");
    }

    /// <summary>
    /// Only the first row with the code is removed. An unknown code leaves the list unchanged.
    /// </summary>
    public Task<string> CancelAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        var index = IndexOf(orderCode);
        if (index >= 0)
        {
            _orderStore.PendingOrders.RemoveAt(index);
        }
        return Task.FromResult("주문이 취소되었습니다. (샘플)");
    }

    /// <summary>
    /// Clearing works on MockData.Positions, not on the order store. A row is removed only when
    /// that collection is, at runtime, a List&lt;MockPosition&gt;. Otherwise nothing changes and
    /// the message is unchanged.
    /// </summary>
    public Task<string> ClearAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        // The sample positions are a List, so the cleared row is removed from it.
        if (MockData.Positions is List<MockPosition> positions)
        {
            var posIndex = positions.FindIndex(p => p.OrderCode == orderCode);
            if (posIndex >= 0)
            {
                positions.RemoveAt(posIndex);
            }
        }
        return Task.FromResult("포지션이 청산되었습니다. (샘플)");
    }

    /// <summary>
    /// Active entries for the same order code are dropped first, so after this call there is
    /// exactly one active entry for that code. Inactive history rows are kept. ProfitAmount and
    /// LossAmount are not stored, and AvgPrice is left at 0.
    /// </summary>
    public Task<string> PlaceStopOrderAsync(StopOrderPlaceRequest request, CancellationToken cancellationToken = default)
    {
        _orderStore.StopLosses.RemoveAll(s => s.Active && s.OrderCode == request.OrderCode);
        _orderStore.StopLosses.Add(new MockStopLossEntry
        {
            OrderCode = request.OrderCode,
            StName = request.StName,
            IsBuy = request.IsBuy,
            Quantity = request.Quantity,
            AvgPrice = 0m,
            AddTime = DateTime.Now,
            StatusText = "감시중",
            Active = true,
        });
        return Task.FromResult("TP/SL이 설정되었습니다. (샘플)");
    }

    /// <summary>
    /// The first active entry is marked inactive with a completion time instead of being removed,
    /// so it stays visible as history.
    /// </summary>
    public Task<string> CancelStopOrderAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        var entry = _orderStore.StopLosses.FirstOrDefault(s => s.Active && s.OrderCode == orderCode);
        if (entry is not null)
        {
            entry.Active = false;
            entry.StatusText = "해제";
            entry.CompleteTime = DateTime.Now;
        }
        return Task.FromResult("TP/SL이 해제되었습니다. (샘플)");
    }

    /// <summary>
    /// Linear scan that returns the first matching index, or -1 when none matches. ModifyAsync and
    /// CancelAsync rely on -1 to skip their change.
    /// </summary>
    private int IndexOf(string orderCode)
    {
        for (var index = 0; index < _orderStore.PendingOrders.Count; index++)
        {
            if (_orderStore.PendingOrders[index].OrderCode == orderCode)
            {
                return index;
            }
        }
        return -1;
    }
}

/// <summary>실제 계좌 API 주문 — SPEC §2-B·C (설계서 §5.1.1).</summary>
public sealed class ApiOrderService : IOrderService
{
    private readonly HtsApiClient _apiClient;

    public ApiOrderService(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// IsMarket chooses the endpoint. The market request sends Quantity as a string, while the
    /// limit request sends it as a decimal and sends Price as a string. Strings use the invariant
    /// culture, so 1.5 goes out as "1.5" even under a comma-decimal culture. A null Amount stays
    /// null.
    /// </summary>
    public Task<string> PlaceAsync(OrderRequest request, CancellationToken cancellationToken = default)
    {
        // Gbn(D-N): 2=매수 / 1=매도
        var gbn = request.IsBuy ? 2 : 1;

        return request.IsMarket
            ? _apiClient.PlaceMarketOrderAsync(new MarketOrderRequest
            {
                StockCode = request.StCode,
                Quantity = request.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Gbn = gbn,
                Leverage = request.Leverage,
                Amount = request.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }, cancellationToken)
            : _apiClient.PlaceLimitOrderAsync(new LimitOrderRequest
            {
                StockCode = request.StCode,
                Price = request.Price.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quantity = request.Quantity,
                Gbn = gbn,
                Leverage = request.Leverage,
                Amount = request.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }, cancellationToken);
    }

    /// <summary>
    /// Price and Quantity are forwarded as decimals, and IsBuy maps to the same 2/1 Gbn code as in
    /// PlaceAsync.
    /// </summary>
    public Task<string> ModifyAsync(ModifyRequest request, CancellationToken cancellationToken = default)
    {
        return _apiClient.ModifyOrderAsync(new ModifyOrderRequest
        {
            OrderCode = request.OrderCode,
            StockCode = request.StCode,
            Price = request.Price,
            Quantity = request.Quantity,
            Gbn = request.IsBuy ? 2 : 1,
        }, cancellationToken);
    }

    public Task<string> CancelAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        return _apiClient.CancelOrderAsync(orderCode, cancellationToken);
    }

    public Task<string> ClearAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        return _apiClient.ClearingOrderAsync(orderCode, cancellationToken);
    }

    /// <summary>
    /// StName from the request is not sent; only the code, quantity, side and profit/loss amounts
    /// are.
    /// </summary>
    public Task<string> PlaceStopOrderAsync(StopOrderPlaceRequest request, CancellationToken cancellationToken = default)
    {
        return _apiClient.PlaceStopOrderAsync(new StopOrderRequest
        {
            StockCode = request.StCode,
            OrderCode = request.OrderCode,
            Quantity = request.Quantity,
            Gbn = request.IsBuy ? 2 : 1,
            ProfitAmount = request.ProfitAmount,
            LossAmount = request.LossAmount,
        }, cancellationToken);
    }

    public Task<string> CancelStopOrderAsync(string orderCode, CancellationToken cancellationToken = default)
    {
        return _apiClient.CancelStopOrderAsync(orderCode, cancellationToken);
    }
}
