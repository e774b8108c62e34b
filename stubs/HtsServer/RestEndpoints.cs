// Part of the HtsServer stand-in for the trading backend: the REST endpoints the client calls.
using System.Security.Claims;
using System.Text;
using Hts.Core.Models;

namespace Hts.Server;

/// <summary>
/// 클라이언트(HtsApiClient·AuthService)가 부르는 REST 엔드포인트. 인증 외의 모든 호출은 유효한 액세스 토큰이 필요하다.
/// </summary>
public static class RestEndpoints
{
    public static void MapRestEndpoints(this WebApplication app)
    {
        var auth = app.MapGroup("/api/v1/auth");
        auth.MapPost("login", (LoginRequest body, ServerState state, TokenService tokens) =>
            state.CheckPassword(body.UserId, body.Password)
                ? Results.Ok(tokens.Issue(body.UserId))
                : Error("아이디 또는 비밀번호가 올바르지 않습니다.", StatusCodes.Status401Unauthorized));
        auth.MapPost("refresh", (RefreshTokenRequest body, TokenService tokens) =>
            tokens.Refresh(body.RefreshToken) is { } response
                ? Results.Ok(response)
                : Error("세션이 만료되었습니다. 다시 로그인하세요.", StatusCodes.Status401Unauthorized));

        var api = app.MapGroup("/api/v1").RequireAuthorization().AddEndpointFilter(async (context, next) =>
        {
            try
            {
                return await next(context);
            }
            catch (RuleException ex)
            {
                return Error(ex.Message, ex.StatusCode);
            }
        });

        api.MapGet("user", (ServerState s, ClaimsPrincipal u) => s.GetUser(Id(u)));
        api.MapGet("user/stocklist", (ServerState s) => s.GetStocks());
        api.MapGet("user/quotes/snapshot", (ServerState s) => s.GetSnapshots());
        api.MapGet("user/getPnt", (ServerState s, ClaimsPrincipal u) => s.GetPoint(Id(u)));
        api.MapPost("user/ebest/tkn", (ServerState s) => new TokenResponse { AccessToken = s.IssueQuoteToken() });
        api.MapGet("user/userAccount", (ServerState s, ClaimsPrincipal u) => s.GetAccount(Id(u)));
        api.MapGet("user/exc", (ServerState s) => s.GetExchangeRate());
        api.MapGet("user/settings", (ServerState s, ClaimsPrincipal u) => s.GetSettings(Id(u)));
        api.MapPut("user/settings", (UserSettings body, ServerState s, ClaimsPrincipal u) => Text(s.SaveSettings(Id(u), body)));
        api.MapGet("user/trade/config", (ServerState s) => s.GetTradeConfig());
        api.MapGet("user/cash", (ServerState s, ClaimsPrincipal u) => s.GetCash(Id(u)));
        api.MapPost("user/cash", (CashRequest body, ServerState s, ClaimsPrincipal u) => Text(s.RequestCash(Id(u), body)));

        api.MapPost("user/order/marketOrder", (MarketOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.PlaceMarketOrder(Id(u), body)));
        api.MapPost("user/order/placeOrder", (LimitOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.PlaceLimitOrder(Id(u), body)));
        api.MapPost("user/order/placeStopOrder", (StopOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.PlaceStopOrder(Id(u), body)));
        api.MapPost("user/order/modify", (ModifyOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.ModifyOrder(Id(u), body)));
        api.MapPost("user/order/cancelOrder", (CancelOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.CancelOrder(Id(u), body.OrderCode)));
        api.MapPost("user/order/cancelStopOrder", (CancelOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.CancelStopOrder(Id(u), body.OrderCode)));
        api.MapPost("user/order/clearingOrder", (CancelOrderRequest body, ServerState s, ClaimsPrincipal u) => Text(s.ClearOrder(Id(u), body.OrderCode)));
        api.MapGet("user/order/find/myodr", (ServerState s, ClaimsPrincipal u) => s.GetOrders(Id(u)));
        api.MapGet("user/order/find/un-executed", (string jongmok, ServerState s, ClaimsPrincipal u) => s.GetUnexecuted(Id(u), jongmok));
        api.MapGet("user/order/ovlist", (ServerState s, ClaimsPrincipal u) => s.GetOvernight(Id(u)));
        api.MapGet("user/positions", (ServerState s, ClaimsPrincipal u) => s.GetPositions(Id(u)));
        api.MapPost("user/trade/search", (DateRangeRequest body, ServerState s, ClaimsPrincipal u) => s.SearchTrades(Id(u), body.StartDate, body.EndDate));
        api.MapPost("user/stoploss/getMyTabData", (DateRangeRequest body, ServerState s, ClaimsPrincipal u) => s.SearchStopHistory(Id(u), body.StartDate, body.EndDate));

        api.MapGet("user/notice", (ServerState s) => s.GetNotices());
        api.MapGet("user/notice/{id:int}", (int id, ServerState s) => s.GetNotice(id));
        api.MapMethods("user/password", [HttpMethods.Patch], (PasswordChangeRequest body, ServerState s, ClaimsPrincipal u) =>
        {
            s.ChangePassword(Id(u), body.CurrentPassword, body.NewPassword);
            return Results.NoContent();
        });
        api.MapPost("user/chat/search", (ChatSearchRequest body, ServerState s, ClaimsPrincipal u) => s.ListChat(Id(u), body.Limit));

        api.MapGet("chart/range", (string name, long from, long to, string interval, int limit, ServerState s) =>
            s.GetCandles(name, from, to, interval, limit));
    }

    /// <summary>The user id ("sub") of the validated access token.</summary>
    public static string Id(ClaimsPrincipal user) => user.FindFirstValue("sub") ?? throw new RuleException("인증이 필요합니다.", StatusCodes.Status401Unauthorized);

    private static IResult Text(string text) => Results.Text(text, "text/plain", Encoding.UTF8);

    private static IResult Error(string message, int statusCode) => Results.Json(new ErrorBody(message), statusCode: statusCode);
}
