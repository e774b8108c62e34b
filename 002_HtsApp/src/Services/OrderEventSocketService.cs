using Hts.Core.Realtime;
using Microsoft.Extensions.Hosting;

namespace Hts.App.Services;

/// <summary>
/// 호스트 시작부터 종료까지 주문 이벤트 소켓을 돌리고, 받은 이벤트를 <see cref="OrderEventBus"/>에 올린다.
/// </summary>
public sealed class OrderEventSocketService : BackgroundService
{
    private readonly OrderEventSocket _socket;

    public OrderEventSocketService(OrderEventSocket socket, OrderEventBus bus)
    {
        _socket = socket;
        _socket.MessageReceived += (_, message) => bus.Publish(message);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => _socket.RunAsync(stoppingToken);
}
