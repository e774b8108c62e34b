using System.Net.WebSockets;
using System.Text.Json;
using Hts.Core.Models;

namespace Hts.Core.Realtime;

/// <summary>
/// 실시간 시세 소켓. 우리 액세스 토큰으로 접속해 종목마다 eBest 구독을 보내고,
/// 받은 프레임을 <see cref="QuoteTick"/>으로 읽어 <see cref="Ticks"/>에 흘린다. 끊기면 재접속·재구독한다.
/// </summary>
public sealed class MarketDataSocket(
    string url,
    Func<CancellationToken, Task<string?>> accessToken,
    Func<CancellationToken, Task<string?>> ebestToken)
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private readonly object _gate = new();
    private readonly List<IObserver<QuoteTick>> _observers = [];

    /// <summary>
    /// 받은 시세·호가 틱. 소켓 수신 스레드에서 호출된다.
    /// </summary>
    public IObservable<QuoteTick> Ticks => new TickStream(this);

    /// <summary>
    /// 취소될 때까지 접속·구독·수신을 반복한다. 로그인 전(액세스 토큰 없음)에는 기다리고,
    /// eBest 토큰이 없으면 로그인·갱신으로 액세스 토큰이 바뀔 때까지 오류 없이 끈 채로 기다린다.
    /// </summary>
    public async Task RunAsync(Func<CancellationToken, Task<IReadOnlyList<StockInfo>>> stockList, CancellationToken ct)
    {
        string? refusedToken = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var token = await accessToken(ct);
                // A token that got no eBest token is not tried again, so a dead session calls nothing.
                var ebest = token is null || token == refusedToken ? null : await ebestToken(ct);
                if (ebest is null)
                    refusedToken = token;
                else
                {
                    var stocks = await stockList(ct);
                    using var socket = new ClientWebSocket();
                    socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
                    await socket.ConnectAsync(new Uri(url), ct);
                    foreach (var stock in stocks)
                        foreach (var subscription in SubscriptionMessage.CreateForStock(ebest, stock))
                            await WebSocketText.SendAsync(socket, JsonSerializer.Serialize(subscription), ct);
                    while (await WebSocketText.ReceiveAsync(socket, ct) is { } frame)
                        Publish(frame);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Refused, dropped or the stock list failed: retry after the delay.
            }

            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Publish(string frame)
    {
        QuoteTick? tick;
        try
        {
            tick = QuoteTick.Parse(frame);
        }
        catch (JsonException)
        {
            return; // malformed frame: skip it
        }
        if (tick is null)
            return;

        IObserver<QuoteTick>[] snapshot;
        lock (_gate) snapshot = [.. _observers];
        foreach (var observer in snapshot)
            observer.OnNext(tick);
    }

    private sealed class TickStream(MarketDataSocket owner) : IObservable<QuoteTick>
    {
        public IDisposable Subscribe(IObserver<QuoteTick> observer)
        {
            lock (owner._gate) owner._observers.Add(observer);
            return new Unsubscriber(owner, observer);
        }
    }

    private sealed class Unsubscriber(MarketDataSocket owner, IObserver<QuoteTick> observer) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._gate) owner._observers.Remove(observer);
        }
    }
}
