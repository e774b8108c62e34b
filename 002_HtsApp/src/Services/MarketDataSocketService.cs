using Hts.Core.Realtime;
using Microsoft.Extensions.Hosting;

namespace Hts.App.Services;

/// <summary>
/// 호스트 시작부터 종료까지 시세 소켓을 돌린다. 구독할 종목은 종목 목록 API에서 받는다.
/// </summary>
public sealed class MarketDataSocketService(MarketDataSocket socket, IStockListProvider stockList) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        socket.RunAsync(ct => stockList.GetStockListAsync(ct), stoppingToken);
}
