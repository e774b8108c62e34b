/*
 * Serves demo account data without fetching anything. Pending orders and stop losses are read live
 * from the shared MockOrderStore, while positions, trades and evaluation P&L come from fixed
 * MockData seeds. Deposit, margin and account number are constants. RefreshAsync only raises
 * SnapshotChanged so listeners re-read the properties.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hts.App.Mock;

namespace Hts.App.Services;

/// <summary>
/// 데모 모드 기본 구현 — 오늘 미체결/손절은 MockOrderStore, 잔고/체결은 Mock 시드
/// (영속 없음, 재시작 시 초기화).
/// </summary>
public sealed class MockAccountDataSource : IAccountDataSource
{
    private readonly MockOrderStore _orderStore;

    public MockAccountDataSource(MockOrderStore orderStore)
    {
        _orderStore = orderStore;
    }

    public ObservableCollection<MockPendingOrder> PendingOrders => _orderStore.PendingOrders;

    /// <summary>
    /// Each read builds fresh copies of the seed positions. HasStopLoss is set when an active stop
    /// loss in the store has the same OrderCode, so the flag follows store changes without touching
    /// the seeds.
    /// </summary>
    public IReadOnlyList<MockPosition> Positions =>
        MockData.Positions
            .Select(p => new MockPosition
            {
                StCode = p.StCode,
                StName = p.StName,
                IsBuy = p.IsBuy,
                Quantity = p.Quantity,
                AvgPrice = p.AvgPrice,
                CurrentPrice = p.CurrentPrice,
                ProfitLoss = p.ProfitLoss,
                OrderCode = p.OrderCode,
                HasStopLoss = _orderStore.StopLosses.Any(s => s.Active && s.OrderCode == p.OrderCode),
                EntryTime = p.EntryTime
            })
            .ToList();

    public IReadOnlyList<MockTradeEntry> Trades => MockData.Trades;

    /// <summary>
    /// Builds a new list on each read, with the latest AddTime first.
    /// </summary>
    public IReadOnlyList<MockStopLossEntry> StopLossHistory =>
        _orderStore.StopLosses.OrderByDescending(s => s.AddTime).ToList();

    public decimal Deposit => 50_000_000m;

    public decimal EvalProfitLoss => MockData.Positions.Sum(p => p.ProfitLoss);

    public decimal ReservedMargin => 0m;

    public string AccountNumber => "000-12345-01";

    public event EventHandler? SnapshotChanged;

    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Mock 은 조회 없이 SnapshotChanged 만 발행.
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
