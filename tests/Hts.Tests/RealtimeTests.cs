/*
 * Drives the three realtime sockets against the in-process server's websocket endpoints:
 * MarketDataSocket for quotes, OrderEventSocket and ChatSocket. MarketDataSocket is also run once
 * against a bare HttpListener. Each socket takes delegates for the access token, the user id and a
 * refresh call, so tests can swap in bad tokens or failing refreshes to walk the reconnect and
 * sign-out paths. Results are caught with TaskCompletionSource objects set from socket events or
 * tick subscribers and awaited with the ten-second Timeout. Each run is then stopped by cancelling
 * its token or by StopAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Hts.App.Services;
using Hts.Core.Api;
using Hts.Core.Auth;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.Tests;

/// <summary>The realtime sockets against the stand-in backend's /ws endpoints, signed in as "demo".</summary>
public sealed class RealtimeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// GetLeftPart(Authority) drops /api/v1/ and leaves scheme, host and port, from which the
    /// socket addresses are built.
    /// </summary>
    private static string ApiBase(LiveServer server) => server.BaseAddress.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// Each call reads the store again, so a token saved by a later refresh or sign-in is used on
    /// the next connect.
    /// </summary>
    private static Func<CancellationToken, Task<string?>> AccessToken(LiveServer server) =>
        _ => Task.FromResult(server.Tokens.Load()?.AccessToken);

    /// <summary>
    /// The user id is read from the stored access token on every call, so it follows whatever token
    /// is saved.
    /// </summary>
    private static Func<CancellationToken, Task<string?>> UserId(LiveServer server) =>
        _ => Task.FromResult(JwtHelper.GetUserId(server.Tokens.Load()?.AccessToken));

    [Fact]
    public async Task TickForSubscribedStockArrives()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();
        var socket = new MarketDataSocket(ApiBase(server).Replace("http", "ws") + "/ws/quotes", AccessToken(server), async ct => await server.Api.GetEBestTokenAsync(ct));
        // RunContinuationsAsynchronously keeps the test's awaits from running inline on the
        // socket's receive path when a subscriber sets a result.
        var price = new TaskCompletionSource<QuoteTick>(TaskCreationOptions.RunContinuationsAsynchronously);
        var book = new TaskCompletionSource<QuoteTick>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Price and order book may arrive in separate ticks, so each waiter takes the first ES
        // tick that carries its part.
        using var subscription = socket.Ticks.Subscribe(new ActionObserver<QuoteTick>(tick =>
        {
            if (tick.TrKey == "ES" && tick.Price is not null) price.TrySetResult(tick);
            if (tick.TrKey == "ES" && tick.OrderBook is not null) book.TrySetResult(tick);
        }));
        using var cts = new CancellationTokenSource(Timeout);
        // The stock list comes from the server and supplies the stocks the socket subscribes to.
        var run = socket.RunAsync(ct => server.Api.GetStockListAsync(ct), cts.Token);

        var tick = await price.Task.WaitAsync(Timeout);
        var ladder = (await book.Task.WaitAsync(Timeout)).OrderBook!;
        Assert.Equal("OVC", tick.TrCode);
        // The feed moves a tick a second, so the frames are checked against the tick grid, not one price.
        Assert.Equal(0m, tick.Price!.CurrentPrice!.Value % 0.25m);
        // The spread is one tick: the best offer sits one 0.25 step above the best bid.
        Assert.Equal(0.25m, ladder.OfferPrice1 - ladder.BidPrice1);
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task MarketOrderEventReachesTheOrderEventBus()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();
        var bus = new OrderEventBus();
        // The refresh delegate returns false, so a rejected token here would end in LoggedOut
        // instead of a reconnect. The service passes each received event on to the bus.
        var service = new OrderEventSocketService(new OrderEventSocket(ApiBase(server), UserId(server), AccessToken(server), _ => Task.FromResult(false)), bus);
        var received = new TaskCompletionSource<OrderEventMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        bus.Received += (_, message) => received.TrySetResult(message);
        await service.StartAsync(CancellationToken.None);

        // Events are not kept for later, so orders go in (buy, then close with a sell) until the socket has connected.
        for (var i = 0; !received.Task.IsCompleted && i < 40; i++)
        {
            // Each round waits up to 200 ms for an event, for at most 40 rounds, which is 8
            // seconds and stays under the Timeout. The position never grows past one lot.
            await server.Api.PlaceMarketOrderAsync(new MarketOrderRequest { StockCode = "ES", Quantity = "1", Gbn = i % 2 == 0 ? 2 : 1 });
            await Task.WhenAny(received.Task, Task.Delay(200));
        }

        var message = await received.Task.WaitAsync(Timeout);
        // Whichever order's event arrives first, it must be a completed market order for one lot.
        // It names the stock by name, not by code.
        Assert.Equal(("completed", "marketOrder", "S&P500미니", 1m), (message.Status, message.Gbn, message.StockName, message.Quantity));
        await service.StopAsync(CancellationToken.None).WaitAsync(Timeout);
    }

    [Fact]
    public async Task ChatMessageComesBackAsItsEcho()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();
        var socket = new ChatSocket(ApiBase(server), UserId(server), AccessToken(server), _ => Task.FromResult(false));
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var echo = new TaskCompletionSource<ChatMessageEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        socket.ConnectionChanged += (_, up) => { if (up) connected.TrySetResult(); };
        socket.MessageReceived += (_, message) => echo.TrySetResult(message);
        // Sending before RunAsync returns false rather than throwing, since no connection exists
        // yet.
        Assert.False(await socket.SendMessageAsync("not connected yet"));
        using var cts = new CancellationTokenSource(Timeout);
        var run = socket.RunAsync(cts.Token);

        await connected.Task.WaitAsync(Timeout);
        Assert.True(await socket.SendMessageAsync("잔고 문의드립니다"));

        var message = await echo.Task.WaitAsync(Timeout);
        Assert.Equal(("demo", "잔고 문의드립니다"), (message.Sender, message.Content));
        // The server also stored the echoed message: the chat history holds exactly one entry.
        Assert.Single(await server.Api.GetChatHistoryAsync());
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task RejectedTokenWithFailedRefreshRaisesLoggedOut()
    {
        await using var server = await LiveServer.StartAsync();
        var refreshes = 0;
        // The user id is fixed and the access token is never a JWT, so every connect is rejected.
        // The refresh delegate counts its calls and always fails.
        var socket = new OrderEventSocket(ApiBase(server), _ => Task.FromResult<string?>("demo"), _ => Task.FromResult<string?>("not-a-jwt"),
            _ =>
            {
                refreshes++;
                return Task.FromResult(false);
            });
        var loggedOut = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        socket.LoggedOut += (_, _) => loggedOut.TrySetResult();
        using var cts = new CancellationTokenSource(Timeout);
        var run = socket.RunAsync(cts.Token);

        await loggedOut.Task.WaitAsync(Timeout);
        // One refresh and then LoggedOut show that after a failed refresh the socket stops rather
        // than refreshing again.
        Assert.Equal(1, refreshes);
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task RejectedTokenIsRefreshedAndTheSocketReconnects()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();
        var token = "not-a-jwt";
        // The token variable is captured by the closures. The refresh delegate swaps it for the
        // stored real token, so the next connect succeeds.
        var socket = new ChatSocket(ApiBase(server), UserId(server), _ => Task.FromResult<string?>(token), _ =>
        {
            token = server.Tokens.Load()!.AccessToken;
            return Task.FromResult(true);
        });
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var loggedOut = false;
        socket.ConnectionChanged += (_, up) => { if (up) connected.TrySetResult(); };
        socket.LoggedOut += (_, _) => loggedOut = true;
        using var cts = new CancellationTokenSource(Timeout);
        var run = socket.RunAsync(cts.Token);

        await connected.Task.WaitAsync(Timeout);
        // A successful refresh does not raise LoggedOut.
        Assert.False(loggedOut);
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task NoEBestTokenLeavesTheQuoteSocketOffUntilANewSignIn()
    {
        await using var server = await LiveServer.StartAsync();
        // The refresh token is unknown, so the eBest token call gets a 401 that the
        // AuthRefreshHandler cannot refresh, and Session.LoggedOut is raised.
        server.Tokens.Save(new TokenResponse { AccessToken = "not.a.token", RefreshToken = "unknown" });
        var loggedOut = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var loggedOutCount = 0;
        server.Session.LoggedOut += (_, _) => { loggedOutCount++; loggedOut.TrySetResult(); };
        // As App.GetEBestTokenAsync: a refused call gives no eBest token.
        var socket = new MarketDataSocket(ApiBase(server).Replace("http", "ws") + "/ws/quotes", AccessToken(server), async ct =>
        {
            try { return await server.Api.GetEBestTokenAsync(ct); }
            catch (ApiException) { return null; }
        });
        var tick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = socket.Ticks.Subscribe(new ActionObserver<QuoteTick>(_ => tick.TrySetResult()));
        // Three times Timeout leaves room for the sign-out wait, the 2.5 s pause and the tick
        // after sign-in.
        using var cts = new CancellationTokenSource(Timeout * 3);
        var run = socket.RunAsync(ct => server.Api.GetStockListAsync(ct), cts.Token);

        // Past the retry delay, the dead session is not called again.
        await loggedOut.Task.WaitAsync(Timeout);
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        Assert.False(tick.Task.IsCompleted);
        // Signing in saves fresh tokens. On its next try the socket gets an eBest token and ticks
        // start to flow.
        await server.LoginAsync();

        await tick.Task.WaitAsync(Timeout);
        // One LoggedOut and one refresh over the whole run show the socket did not keep calling
        // while signed out.
        Assert.Equal((1, 1), (loggedOutCount, server.RefreshCalls));
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }

    [Fact]
    public async Task MalformedQuoteFrameIsSkipped()
    {
        // A one-connection quote server: it waits for a subscription, then sends a broken frame and a good one.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ws = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            // The first receive is the client's subscription message. Frames are sent only after
            // it, so the client is already reading.
            await ws.ReceiveAsync(new byte[4096], CancellationToken.None);
            // The first frame is cut off mid-object. The second has a space-padded tr_key, which
            // the tick below shows as ES.
            foreach (var frame in new[] { "{\"header\": {\"tr_cd\": \"OVC\"", """{"header":{"tr_cd":"OVC","tr_key":"ES      "},"body":{"curpr":"5946.50"}}""" })
                await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        });
        // Fixed tokens are enough, since this listener checks none.
        var socket = new MarketDataSocket($"ws://127.0.0.1:{port}/", _ => Task.FromResult<string?>("access"), _ => Task.FromResult<string?>("ebest"));
        var ticks = new List<QuoteTick>();
        var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = socket.Ticks.Subscribe(new ActionObserver<QuoteTick>(tick => { ticks.Add(tick); arrived.TrySetResult(); }));
        using var cts = new CancellationTokenSource(Timeout);
        // The one stock carries TR code OVC, the same code the frames use.
        var stocks = new List<StockInfo> { new() { StCode = "ES", StName = "S&P500미니", StTrchcd = "OVC" } };
        var run = socket.RunAsync(_ => Task.FromResult<IReadOnlyList<StockInfo>>(stocks), cts.Token);

        await arrived.Task.WaitAsync(Timeout);
        await serve.WaitAsync(Timeout);
        // A single tick shows the broken frame produced nothing and the loop went on to read the
        // good frame.
        var tick = Assert.Single(ticks);
        Assert.Equal(("ES", 5946.50m), (tick.TrKey, tick.Price!.CurrentPrice));
        await cts.CancelAsync();
        await run.WaitAsync(Timeout);
    }
}
