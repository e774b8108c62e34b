// WebSocket side of the HtsServer stand-in: the quote feed (/ws/quotes, eBest-shaped price and
// order-book frames that move from each stock's last price in tick steps), order events
// (/ws/orders, one OrderEventMessage per order change of the connected user) and chat (/ws/chat,
// each message stored and echoed to the sender). Every upgrade needs a valid access token.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.Server;

public static partial class HtsServerApp
{
    private static readonly TimeSpan QuoteInterval = TimeSpan.FromSeconds(1);

    static partial void MapSocketEndpoints(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/ws/quotes", QuotesAsync).RequireAuthorization();
        app.Map("/ws/orders", OrdersAsync).RequireAuthorization();
        app.Map("/ws/chat", ChatAsync).RequireAuthorization();
    }

    /// <summary>
    /// 시세: 구독마다 현재 시세(또는 호가) 프레임을 바로 보내고, 이후 매초 구독 종목의 가격을 틱 단위로 움직여 다시 보낸다.
    /// </summary>
    private static async Task QuotesAsync(HttpContext context, ServerState state)
    {
        if (await AcceptAsync(context) is not { } socket)
            return;
        using var _ = socket;
        var stocks = state.GetStocks().ToDictionary(s => s.StCode);
        var subscriptions = new List<(string TrCode, StockInfo Stock)>();
        var sendLock = new SemaphoreSlim(1, 1);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var mover = MoveAsync();
        try
        {
            while (await WebSocketText.ReceiveAsync(socket, stop.Token) is { } frame)
            {
                SubscriptionMessage? subscription;
                try
                {
                    subscription = JsonSerializer.Deserialize<SubscriptionMessage>(frame);
                }
                catch (JsonException)
                {
                    continue;
                }
                // Only a quote token issued by user/ebest/tkn subscribes, and only a stock's own channels.
                if (subscription is null || !state.IsQuoteToken(subscription.Header.Token) ||
                    !stocks.TryGetValue(subscription.Body.TrKey.Trim(), out var stock) ||
                    (subscription.Body.TrCode != stock.StTrchcd && subscription.Body.TrCode != stock.StTrhgcd))
                    continue;
                lock (subscriptions)
                    subscriptions.Add((subscription.Body.TrCode, stock));
                await SendQuoteAsync(subscription.Body.TrCode, stock);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        await stop.CancelAsync();
        await mover;

        async Task MoveAsync()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(QuoteInterval, stop.Token);
                    (string TrCode, StockInfo Stock)[] current;
                    lock (subscriptions)
                        current = [.. subscriptions];
                    foreach (var code in current.Select(s => s.Stock.StCode).Distinct())
                        state.MovePrice(code, Random.Shared.Next(-1, 2));
                    foreach (var (trCode, stock) in current)
                        await SendQuoteAsync(trCode, stock);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
        }

        async Task SendQuoteAsync(string trCode, StockInfo stock)
        {
            if (state.GetSnapshot(stock.StCode) is not { CurPrice: { } last } snapshot)
                return;
            object body = trCode == stock.StTrhgcd ? OrderBook(stock, last) : new Dictionary<string, object?>
            {
                ["curpr"] = last, ["ydiffpr"] = snapshot.YDiffPrice, ["chgrate"] = snapshot.Rate, ["ydiffSign"] = snapshot.Sign,
                ["open"] = snapshot.Open, ["high"] = snapshot.High, ["low"] = snapshot.Low, ["totq"] = snapshot.Volume,
            };
            var header = new Dictionary<string, string> { ["tr_cd"] = trCode, ["tr_key"] = SubscriptionMessage.PadTrKey(stock.StCode) };
            await sendLock.WaitAsync(stop.Token);
            try
            {
                await WebSocketText.SendAsync(socket, JsonSerializer.Serialize(new Dictionary<string, object> { ["header"] = header, ["body"] = body }), stop.Token);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }

    /// <summary>Five offers above and five bids below the last price, one tick apart.</summary>
    private static Dictionary<string, object?> OrderBook(StockInfo stock, decimal last)
    {
        var step = ServerState.Step(stock);
        var book = new Dictionary<string, object?>();
        for (var level = 1; level <= 5; level++)
        {
            book[$"offerho{level}"] = last + level * step;
            book[$"offerrem{level}"] = Random.Shared.Next(1, 50);
            book[$"offerno{level}"] = Random.Shared.Next(1, 10);
            book[$"bidho{level}"] = Math.Max(step, last - (level - 1) * step);
            book[$"bidrem{level}"] = Random.Shared.Next(1, 50);
            book[$"bidno{level}"] = Random.Shared.Next(1, 10);
        }
        return book;
    }

    /// <summary>
    /// 주문 이벤트: 접속한 사용자의 주문이 접수·정정·체결·취소·청산될 때마다 <see cref="OrderEventMessage"/> 하나를 보낸다.
    /// </summary>
    private static async Task OrdersAsync(HttpContext context, ServerState state)
    {
        var userId = RestEndpoints.Id(context.User);
        if (await AcceptAsync(context, userId) is not { } socket)
            return;
        using var _ = socket;
        var events = Channel.CreateUnbounded<OrderEventMessage>();
        Action<string, OrderEventMessage> onEvent = (user, message) =>
        {
            if (user == userId)
                events.Writer.TryWrite(message);
        };
        state.OrderEvent += onEvent;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        // The client sends nothing; reading only notices when it closes.
        var reader = DrainAsync();
        try
        {
            await foreach (var message in events.Reader.ReadAllAsync(stop.Token))
                await WebSocketText.SendAsync(socket, JsonSerializer.Serialize(message), stop.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            state.OrderEvent -= onEvent;
        }
        await stop.CancelAsync();
        await reader;

        async Task DrainAsync()
        {
            try
            {
                while (await WebSocketText.ReceiveAsync(socket, stop.Token) is not null)
                {
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
            await stop.CancelAsync();
        }
    }

    /// <summary>
    /// 채팅: 받은 {"content"}를 저장하고 저장된 <see cref="ChatMessageEntry"/>를 보낸 사용자에게 돌려준다.
    /// </summary>
    private static async Task ChatAsync(HttpContext context, ServerState state)
    {
        var userId = RestEndpoints.Id(context.User);
        if (await AcceptAsync(context, userId) is not { } socket)
            return;
        using var _ = socket;
        try
        {
            while (await WebSocketText.ReceiveAsync(socket, context.RequestAborted) is { } frame)
            {
                ChatMessageEntry stored;
                try
                {
                    stored = state.AddChat(userId, JsonSerializer.Deserialize<ChatMessageEntry>(frame)?.Content);
                }
                catch (JsonException)
                {
                    continue; // unreadable: nothing stored, nothing echoed
                }
                await WebSocketText.SendAsync(socket, JsonSerializer.Serialize(stored), context.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Accepts the upgrade; a plain HTTP request gets 400 and a userId query naming someone other
    /// than the token's user gets 403.
    /// </summary>
    private static async Task<WebSocket?> AcceptAsync(HttpContext context, string? userId = null)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return null;
        }
        if (userId is not null && context.Request.Query["userId"] is { Count: > 0 } asked && asked != userId)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return null;
        }
        return await context.WebSockets.AcceptWebSocketAsync();
    }
}
