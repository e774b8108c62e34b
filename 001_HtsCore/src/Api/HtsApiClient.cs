using System.Net.Http.Json;
using Hts.Core.Models;

namespace Hts.Core.Api;

/// <summary>
/// 인증된 <see cref="HttpClient"/>(베이스 주소 + 인증 헤더는 호출부가 구성)를 받아
/// 서버 API를 호출하는 타입 진입점. 경로는 클라이언트에 등록된
/// 베이스 주소 기준 상대 경로다.
/// </summary>
public sealed class HtsApiClient
{
    /// <summary>
    /// This instance is never disposed here, so its lifetime, base address and auth header stay
    /// with whoever created it. Relative paths such as "user" resolve against the base address, so
    /// that address needs a trailing slash to keep its own path segment.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// HtsApiClient를 초기화합니다.
    /// </summary>
    public HtsApiClient(HttpClient httpClient)
    {
        // The client is stored as given, with no null check, so a null argument fails on the first
        // call instead of here.
        _httpClient = httpClient;
    }

    /// <summary>
    /// 현재 사용자를 조회합니다.
    /// </summary>
    public async Task<UserInfo> GetUserAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<UserInfo>("user", cancellationToken);

    /// <summary>
    /// 종목 목록을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<StockInfo>> GetStockListAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<StockInfo>>("user/stocklist", cancellationToken);

    /// <summary>
    /// 시세 스냅샷을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<QuoteSnapshotDto>> GetQuoteSnapshotAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<QuoteSnapshotDto>>("user/quotes/snapshot", cancellationToken);

    /// <summary>
    /// 포인트를 조회합니다.
    /// </summary>
    public async Task<decimal> GetPointAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<decimal>("user/getPnt", cancellationToken);

    /// <summary>
    /// 이베스트 토큰을 획득합니다.
    /// </summary>
    public async Task<string> GetEBestTokenAsync(CancellationToken cancellationToken = default)
    {
        // The token request is a POST with no content, so no body or content type is sent.
        var response = await _httpClient.PostAsync("user/ebest/tkn", null, cancellationToken);
        // A failed status is converted before any content is read, matching the shared helpers.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);

        // The token is read from the TokenResponse shape, not returned as raw text, unlike the
        // order endpoints.
        var result = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
        // A success status is not enough here. A missing body, a JSON null or a null AccessToken
        // is turned into an ApiException that carries the success status code, so the caller never
        // receives a null token.
        return result?.AccessToken ?? throw new ApiException(response.StatusCode, "빈 eBest 토큰 응답");
    }

    /// <summary>
    /// 차트 구간 이력을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<ChartCandle>> GetChartRangeAsync(
        string root, long fromUnix, long toUnix, string interval, int limit,
        CancellationToken cancellationToken = default) =>
        await GetAsync<List<ChartCandle>>(
            $"chart/range?name={Uri.EscapeDataString(root)}&from={fromUnix}&to={toUnix}" +
            $"&interval={Uri.EscapeDataString(interval)}&limit={limit}",
            cancellationToken);

    /// <summary>
    /// 계정 정보를 조회합니다.
    /// </summary>
    public async Task<AccountInfo> GetUserAccountAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<AccountInfo>("user/userAccount", cancellationToken);

    /// <summary>
    /// 환율 정보를 조회합니다.
    /// </summary>
    public async Task<ExchangeRate> GetExchangeRateAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<ExchangeRate>("user/exc", cancellationToken);

    // ---------- 사용자 설정 ----------

    /// <summary>
    /// 사용자 설정 정보를 조회합니다.
    /// </summary>
    public async Task<UserSettings> GetUserSettingsAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<UserSettings>("user/settings", cancellationToken);

    /// <summary>
    /// 사용자 설정을 수정합니다.
    /// </summary>
    public async Task<string> UpdateUserSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        // PUT replaces the settings as a whole with the serialized object. Any property left at
        // its default is sent as that default.
        var response = await _httpClient.PutAsJsonAsync("user/settings", settings, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
        // The settings update returns the server's text verbatim, not a re-read UserSettings.
        // Callers needing the saved values must fetch them again.
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    // ---------- 거래 설정 ----------

    /// <summary>
    /// 거래 설정을 조회합니다.
    /// </summary>
    public async Task<TradeConfig> GetTradeConfigAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<TradeConfig>("user/trade/config", cancellationToken);

    // ---------- 입출금 ----------

    /// <summary>
    /// 입출금 내역을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<CashHistoryEntry>> GetCashHistoryAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<CashHistoryEntry>>("user/cash", cancellationToken);

    /// <summary>
    /// 입출금 신청을 보냅니다.
    /// </summary>
    public async Task<string> RequestCashAsync(int gubun, long amount, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/cash",
            new CashRequest { Gubun = gubun, RequestAmount = amount }, cancellationToken);

    // ---------- 주문 ----------

    /// <summary>
    /// 시장가 주문을 합니다.
    /// </summary>
    public async Task<string> PlaceMarketOrderAsync(MarketOrderRequest request, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/marketOrder", request, cancellationToken);

    /// <summary>
    /// 지정가 주문을 합니다.
    /// </summary>
    public async Task<string> PlaceLimitOrderAsync(LimitOrderRequest request, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/placeOrder", request, cancellationToken);

    /// <summary>
    /// 예약 주문(STOP 주문)을 합니다.
    /// </summary>
    public async Task<string> PlaceStopOrderAsync(StopOrderRequest request, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/placeStopOrder", request, cancellationToken);

    /// <summary>
    /// 주문을 정정합니다.
    /// </summary>
    public async Task<string> ModifyOrderAsync(ModifyOrderRequest request, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/modify", request, cancellationToken);

    /// <summary>
    /// 주문을 취소합니다.
    /// </summary>
    public async Task<string> CancelOrderAsync(string orderCode, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/cancelOrder",
            new CancelOrderRequest { OrderCode = orderCode }, cancellationToken);

    /// <summary>
    /// 예약 주문을 취소합니다.
    /// </summary>
    public async Task<string> CancelStopOrderAsync(string orderCode, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/cancelStopOrder",
            new CancelOrderRequest { OrderCode = orderCode }, cancellationToken);

    /// <summary>
    /// 주문을 청산합니다.
    /// </summary>
    public async Task<string> ClearingOrderAsync(string orderCode, CancellationToken cancellationToken = default) =>
        await PostForTextAsync("user/order/clearingOrder",
            new CancelOrderRequest { OrderCode = orderCode }, cancellationToken);

    /// <summary>
    /// 내 주문 목록을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<MyOrder>> GetMyOrdersAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<MyOrder>>("user/order/find/myodr", cancellationToken);

    /// <summary>
    /// 미체결 주문 목록을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<UnexecutedOrder>> GetUnexecutedAsync(
        string jongmok, CancellationToken cancellationToken = default) =>
        await GetAsync<List<UnexecutedOrder>>(
            "user/order/find/un-executed?jongmok=" + Uri.EscapeDataString(jongmok),
            cancellationToken);

    /// <summary>
    /// 익일 주문 목록을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<OvernightOrder>> GetOvernightListAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<OvernightOrder>>("user/order/ovlist", cancellationToken);

    // ---------- 거래 내역 ----------

    /// <summary>
    /// 거래 내역을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<TradeHistoryEntry>> SearchTradesAsync(
        string startDate, string endDate, CancellationToken cancellationToken = default) =>
        await PostAsync<List<TradeHistoryEntry>>("user/trade/search",
            new DateRangeRequest { StartDate = startDate, EndDate = endDate }, cancellationToken);

    /// <summary>
    /// 손절 이력을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<StopLossHistoryEntry>> GetStopLossHistoryAsync(
        string startDate, string endDate, CancellationToken cancellationToken = default) =>
        await PostAsync<List<StopLossHistoryEntry>>("user/stoploss/getMyTabData",
            new DateRangeRequest { StartDate = startDate, EndDate = endDate }, cancellationToken);

    /// <summary>
    /// 보유 포지션을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<PositionEntry>> GetPositionsAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<PositionEntry>>("user/positions", cancellationToken);

    // ---------- 공지 / 비밀번호 / 채팅 ----------

    /// <summary>
    /// 공지 목록을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<Notice>>("user/notice", cancellationToken);

    /// <summary>
    /// 공지 상세를 조회합니다.
    /// </summary>
    public async Task<NoticeDetail> GetNoticeAsync(int id, CancellationToken cancellationToken = default) =>
        await GetAsync<NoticeDetail>($"user/notice/{id}", cancellationToken);

    /// <summary>
    /// 비밀번호를 변경합니다.
    /// </summary>
    public async Task ChangePasswordAsync(
        string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        // The password change uses PATCH with both passwords in the JSON body, not in the query
        // string.
        var response = await _httpClient.PatchAsJsonAsync("user/password",
            new PasswordChangeRequest { CurrentPassword = currentPassword, NewPassword = newPassword },
            cancellationToken);
        // On success the response body is ignored, and the method completes without a value.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// 채팅 이력을 조회합니다.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessageEntry>> GetChatHistoryAsync(
        int? limit = null, CancellationToken cancellationToken = default) =>
        await PostAsync<List<ChatMessageEntry>>("user/chat/search",
            new ChatSearchRequest { Limit = limit }, cancellationToken);

    // ---------- 공통 헬퍼 ----------

    /// <summary>
    /// GET 요청을 실행하고 JSON 응답을 역직렬화합니다.
    /// </summary>
    private async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
    {
        // The cancellation token is passed to both the send and the body read, so cancelling
        // during deserialization also stops the call.
        var response = await _httpClient.GetAsync(url, cancellationToken);
        // The status is checked before the body is read, so an error payload is never deserialized
        // as T. Every non-success code, including 401, becomes an ApiException built from the
        // response. Raising the logout event is left to the caller.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
        // The null check only catches a literal JSON null for reference types such as lists and
        // DTOs. For a value type like the decimal in GetPointAsync, the fallback never applies. An
        // empty or malformed body surfaces as a JsonException, not an ApiException.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
               ?? throw new ApiException(response.StatusCode, "빈 응답");
    }

    /// <summary>
    /// POST 요청을 실행하고 JSON 응답을 역직렬화합니다.
    /// </summary>
    private async Task<T> PostAsync<T>(string url, object body, CancellationToken cancellationToken)
    {
        // The body object is serialized with the default System.Net.Http.Json web options, so
        // property names go out in camelCase.
        var response = await _httpClient.PostAsJsonAsync(url, body, cancellationToken);
        // Error handling here is identical to GetAsync.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
        // As in GetAsync, only a JSON null is turned into ApiException. Malformed or empty JSON
        // fails in the deserializer instead.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
               ?? throw new ApiException(response.StatusCode, "빈 응답");
    }

    /// <summary>
    /// POST 요청을 실행하고 텍스트 응답을 반환합니다.
    /// </summary>
    private async Task<string> PostForTextAsync(string url, object body, CancellationToken cancellationToken)
    {
        // The request shape matches PostAsync, but the response is read as plain text. This is why
        // order, cash and cancel calls are routed here instead of through the JSON helper.
        var response = await _httpClient.PostAsJsonAsync(url, body, cancellationToken);
        // Only the status code decides success. A 2xx whose text describes a rejection is still
        // returned as a normal result.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
        // The body is returned as raw text without parsing. An empty body on success yields an
        // empty string rather than an exception, so callers must interpret the server's message
        // themselves.
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
