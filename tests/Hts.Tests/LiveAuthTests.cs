/*
 * Starts the server from HtsServerApp on a loopback port and drives sign-in and token refresh
 * through the client chain the App uses. LiveServer wires together one TokenStore, an AuthService
 * whose HttpClient counts refresh calls, and an HtsApiClient whose AuthRefreshHandler uses that
 * store, that AuthService and SessionEvents. Tests sign in with LoginAsync, which saves the tokens
 * to the store. Each LiveServer owns a token file in a fresh temp folder, and DisposeAsync clears
 * that file before stopping the server.
 */
using System.Net;
using Hts.Core.Api;
using Hts.Core.Auth;
using Hts.Core.Models;
using Hts.Server;
using Microsoft.AspNetCore.Builder;

namespace Hts.Tests;

/// <summary>The stand-in backend on a free loopback port, with clients built as the App builds them.</summary>
internal sealed class LiveServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>
    /// The order of construction matters. Tokens and Auth must exist before the AuthRefreshHandler
    /// is built, because it takes both. Session is set by its initializer, which runs before the
    /// constructor body.
    /// </summary>
    private LiveServer(WebApplication app, string tokenPath)
    {
        _app = app;
        // Urls.First() is the address the server bound to. Appending /api/v1/ with a trailing
        // slash lets relative paths resolve beneath it.
        BaseAddress = new Uri(app.Urls.First() + "/api/v1/");
        Tokens = new TokenStore(tokenPath);
        // Only Auth's client carries the counting handler, so RefreshCalls counts refreshes sent
        // through Auth. This includes both direct calls and refreshes triggered through the API
        // client's handler.
        Auth = new AuthService(new HttpClient(new CountingHandler(this) { InnerHandler = new HttpClientHandler() }) { BaseAddress = BaseAddress });
        Api = new HtsApiClient(new HttpClient(new AuthRefreshHandler(Tokens, Auth, Session) { InnerHandler = new HttpClientHandler() }) { BaseAddress = BaseAddress });
    }

    public Uri BaseAddress { get; }
    public TokenStore Tokens { get; }
    public AuthService Auth { get; }
    public SessionEvents Session { get; } = new();
    public HtsApiClient Api { get; }
    /// <summary>
    /// The number of requests sent through Auth's client to a path ending in /auth/refresh.
    /// </summary>
    public int RefreshCalls { get; private set; }

    /// <summary>
    /// The args go to HtsServerApp.StartAsync, so a test can override settings such as the access
    /// token lifetime. The token path gets a new GUID folder, so servers started by different tests
    /// never share a token file.
    /// </summary>
    public static async Task<LiveServer> StartAsync(params string[] args) =>
        new(await HtsServerApp.StartAsync(args),
            Path.Combine(Path.GetTempPath(), "hts-tests", Guid.NewGuid().ToString("N"), "tokens.json"));

    /// <summary>Signs in as the data file's demo user and stores the tokens.</summary>
    public async Task<LiveServer> LoginAsync()
    {
        Tokens.Save(await Auth.LoginAsync("demo", "demo1234"));
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        // Clear removes the token file before the server is disposed;
        // TokenStoreKeepsTokensInItsFile checks that the file is gone after Clear.
        Tokens.Clear();
        await _app.DisposeAsync();
    }

    private sealed class CountingHandler(LiveServer server) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The check matches the end of the absolute path with ordinal comparison, so a query
            // string does not affect it and only the refresh endpoint is counted.
            if (request.RequestUri!.AbsolutePath.EndsWith("/auth/refresh", StringComparison.Ordinal))
                server.RefreshCalls++;
            return base.SendAsync(request, cancellationToken);
        }
    }
}

public sealed class LiveAuthTests
{
    [Fact]
    public async Task LoginChecksThePassword()
    {
        await using var server = await LiveServer.StartAsync();

        var tokens = await server.Auth.LoginAsync("demo", "demo1234");
        Assert.Equal("demo", JwtHelper.GetUserId(tokens.AccessToken));
        Assert.False(string.IsNullOrEmpty(tokens.RefreshToken));

        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Auth.LoginAsync("demo", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", ex.Message);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedOnceAndTheCallSucceeds()
    {
        // A one-second access token lifetime plus the two-second delay below makes the saved token
        // expire before the first call.
        await using var server = await (await LiveServer.StartAsync("--Jwt:AccessTokenSeconds=1")).LoginAsync();
        var before = server.Tokens.Load()!;
        var loggedOut = 0;
        server.Session.LoggedOut += (_, _) => loggedOut++;
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Two calls at once: refresh tokens are single-use, so only one refresh may go out; the POST
        // is sent again with its body.
        var user = server.Api.GetUserAsync();
        var cash = server.Api.RequestCashAsync(1, 1_000);
        await Task.WhenAll(user, cash);

        Assert.Equal("demo", (await user).UserId);
        Assert.Contains("입금", await cash);
        Assert.Equal(1, server.RefreshCalls);
        // The store now holds a different access token, which shows the refresh result was saved.
        // No LoggedOut event fired.
        Assert.NotEqual(before.AccessToken, server.Tokens.Load()!.AccessToken);
        Assert.Equal(0, loggedOut);
    }

    [Fact]
    public async Task ConcurrentRefreshesAllSucceed()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();

        // At startup the app, the user sockets and the request handler may refresh at once with one
        // single-use refresh token: each waits for the one before and uses the token it saved.
        var results = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => server.Auth.TryRefreshAsync(server.Tokens)));

        // Three trues mean no caller was left holding a refresh token already spent by another
        // caller.
        Assert.Equal([true, true, true], results);
    }

    [Fact]
    public async Task FailedRefreshRaisesLoggedOut()
    {
        await using var server = await LiveServer.StartAsync();
        // The server does not know this refresh token, so refreshing fails and the first protected
        // call ends in a 401 that cannot be recovered.
        server.Tokens.Save(new TokenResponse { AccessToken = "not.a.token", RefreshToken = "unknown" });
        var loggedOut = 0;
        server.Session.LoggedOut += (_, _) => loggedOut++;

        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Api.GetPositionsAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        // One LoggedOut and one refresh call show that the handler tries to refresh once and does
        // not try again after the refresh fails.
        Assert.Equal(1, loggedOut);
        Assert.Equal(1, server.RefreshCalls);
    }

    [Fact]
    public void TokenStoreKeepsTokensInItsFile()
    {
        var path = Path.Combine(Path.GetTempPath(), "hts-tests", Guid.NewGuid().ToString("N"), "tokens.json");
        var store = new TokenStore(path);
        // A store whose file does not exist yet loads null.
        Assert.Null(store.Load());

        store.Save(new TokenResponse { AccessToken = "a", RefreshToken = "r" });
        // A second TokenStore on the same path reads the saved tokens, so the tokens live in the
        // file, not in the instance.
        var loaded = new TokenStore(path).Load();
        Assert.Equal(("a", "r"), (loaded!.AccessToken, loaded.RefreshToken));

        store.Clear();
        Assert.False(File.Exists(path));
        Assert.Null(store.Load());
    }
}
