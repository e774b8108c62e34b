using System.Text.Json;
using Hts.Core.Models;

namespace Hts.Core.Realtime;

/// <summary>
/// 주문/체결 이벤트 소켓({ApiBaseUrl}/ws/orders). 프레임마다 <see cref="OrderEventMessage"/> 하나를 넘긴다.
/// </summary>
public sealed class OrderEventSocket(
    string apiBaseUrl,
    Func<CancellationToken, Task<string?>> userId,
    Func<CancellationToken, Task<string?>> accessToken,
    Func<CancellationToken, Task<bool>> tryRefresh)
    : UserSocket(apiBaseUrl, "/ws/orders", userId, accessToken, tryRefresh)
{
    /// <summary>
    /// 받은 주문 이벤트(수신 스레드).
    /// </summary>
    public event EventHandler<OrderEventMessage>? MessageReceived;

    protected override void OnMessage(string frame)
    {
        OrderEventMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<OrderEventMessage>(frame);
        }
        catch (JsonException)
        {
            return; // malformed frame: skip it
        }
        if (message is not null)
            MessageReceived?.Invoke(this, message);
    }
}
