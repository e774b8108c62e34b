/*
 * Keeps in-memory mock order state that modules share. Pending orders sit in an observable
 * collection, so bound views see adds and removes. Stop-loss entries sit in a plain List, which
 * raises no change notifications. Order codes come from a per-instance counter, and the
 * constructor seeds two pending orders and one stop-loss entry.
 */
using System.Collections.ObjectModel;

namespace Hts.App.Mock;

/// <summary>체결 이벤트</summary>
public sealed class MockExecution
{
    public required string StCode { get; init; }
    public required decimal Price { get; init; }
    public required int Quantity { get; init; }
    public required DateTime Time { get; init; }
    public required bool IsBuy { get; init; }
}

/// <summary>
/// 진행주문/스톱로스 목(mock)을 모듈 간에 공유하는 저장소.
/// </summary>
public sealed class MockOrderStore
{
    /// <summary>
    /// Pre-incremented in NextOrderCode, so the first code issued is "MOCK-1".
    /// </summary>
    private int _nextOrderCode;

    public ObservableCollection<MockPendingOrder> PendingOrders { get; }
    public List<MockStopLossEntry> StopLosses { get; }

    public MockOrderStore()
    {
        StopLosses = [];
        // The seed orders draw codes in declaration order, so ES gets MOCK-1 and NQ gets MOCK-2,
        // and later calls go on from MOCK-3. Their times are minutes before construction.
        PendingOrders =
        [
            new MockPendingOrder
            {
                StCode = "ES", StName = "S&P500미니", IsBuy = true,
                Price = 5930.00m, Quantity = 1m, Time = DateTime.Now.AddMinutes(-7),
                OrderCode = NextOrderCode(),
            },
            new MockPendingOrder
            {
                StCode = "NQ", StName = "나스닥100미니", IsBuy = false,
                Price = 21480.00m, Quantity = 2m, Time = DateTime.Now.AddMinutes(-3),
                OrderCode = NextOrderCode(),
            },
        ];
        // This seed entry uses a fixed code outside the counter's numeric sequence and fixed times
        // of day on the current date.
        StopLosses.Add(new MockStopLossEntry
        {
            OrderCode = "MOCK-S001", StName = "금", IsBuy = true, Quantity = 1m,
            AvgPrice = 2648.0m, ProfitPrice = 2678.0m, LossPrice = 2628.0m,
            TreatyPrice = 2678.5m, AddTime = DateTime.Today.AddHours(9).AddMinutes(40),
            CompleteTime = DateTime.Today.AddHours(11).AddMinutes(2), StatusText = "집행",
        });
    }

    /// <summary>
    /// Each call advances the counter shared by everyone who holds this store.
    /// </summary>
    public string NextOrderCode() => $"MOCK-{++_nextOrderCode}";
}
