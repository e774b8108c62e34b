using System.Net;
using System.Net.Http.Headers;
using Hts.Core.Api;

namespace Hts.Core.Auth;

/// <summary>
/// HtsApiClient 요청에 저장된 액세스 토큰을 붙이고, 401이면 한 번 갱신 후 다시 보낸다.
/// 갱신이 실패하면 <see cref="SessionEvents.RaiseLoggedOut"/>로 세션 만료를 알린다.
/// </summary>
public sealed class AuthRefreshHandler : DelegatingHandler
{
    /// <summary>
    /// One handler refresh at a time across all instances, so a request that waited uses the token
    /// another request just got instead of refreshing again.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private readonly ITokenStore _tokenStore;
    private readonly AuthService _authService;
    private readonly SessionEvents _sessionEvents;

    public AuthRefreshHandler(ITokenStore tokenStore, AuthService authService, SessionEvents sessionEvents)
    {
        _tokenStore = tokenStore;
        _authService = authService;
        _sessionEvents = sessionEvents;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sentToken = _tokenStore.Load()?.AccessToken;
        Attach(request, sentToken);
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        if (!await RefreshAsync(sentToken, cancellationToken))
        {
            _sessionEvents.RaiseLoggedOut();
            return response;
        }
        response.Dispose();
        Attach(request, _tokenStore.Load()?.AccessToken);
        return await base.SendAsync(request, cancellationToken);
    }

    private async Task<bool> RefreshAsync(string? sentToken, CancellationToken cancellationToken)
    {
        await RefreshGate.WaitAsync(cancellationToken);
        try
        {
            // Another request refreshed while this one waited: its new token is used as it is.
            var current = _tokenStore.Load()?.AccessToken;
            if (current is not null && current != sentToken)
                return true;
            return await _authService.TryRefreshAsync(_tokenStore, cancellationToken);
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    private static void Attach(HttpRequestMessage request, string? accessToken) =>
        request.Headers.Authorization = accessToken is null ? null : new AuthenticationHeaderValue("Bearer", accessToken);
}
