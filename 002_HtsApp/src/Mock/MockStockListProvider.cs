using Hts.App.Services;
using Hts.Core.Models;

namespace Hts.App.Mock;

/// <summary>
/// 목(mock) 종목 목록 프로바이더. 실제 API 대신 MockData의 종목 목록을 그대로 반환한다.
/// </summary>
public sealed class MockStockListProvider : IStockListProvider
{
    /// <summary>
    /// Ignores the cancellation token and completes synchronously.
    /// </summary>
    public Task<IReadOnlyList<StockInfo>> GetStockListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(MockData.Stocks);
}
