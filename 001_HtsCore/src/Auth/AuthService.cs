using System.Net.Http.Json;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.Core.Auth;

/// <summary>
/// 로그인과 토큰 갱신(auth/login, auth/refresh). 베이스 주소 {ApiBaseUrl}/api/v1/의 typed HttpClient로 쓰며,
/// 갱신 핸들러를 거치지 않는다.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// One refresh at a time across all instances: refresh tokens are single-use, so each refresh
    /// reads the stored one inside the gate and a caller that waited uses the token just saved.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private readonly HttpClient _httpClient;

    public AuthService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Signs in. A refusal becomes an ApiException with the server's message; an unreachable server
    /// throws HttpRequestException.
    /// </summary>
    public async Task<TokenResponse> LoginAsync(string userId, string password, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync("auth/login",
            new LoginRequest { UserId = userId, Password = password }, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromResponseAsync(response, cancellationToken);
        var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
        return tokens?.AccessToken is null ? throw new ApiException(response.StatusCode, "빈 로그인 응답") : tokens;
    }

    /// <summary>
    /// Exchanges the stored refresh token for new tokens and saves them. False when there is none,
    /// the server refuses it or the call fails; never throws.
    /// </summary>
    public async Task<bool> TryRefreshAsync(ITokenStore tokenStore, CancellationToken cancellationToken = default)
    {
        try
        {
            await RefreshGate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        try
        {
            if (tokenStore.Load()?.RefreshToken is not { } refreshToken)
                return false;
            var response = await _httpClient.PostAsJsonAsync("auth/refresh",
                new RefreshTokenRequest { RefreshToken = refreshToken }, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return false;
            var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
            if (tokens?.AccessToken is null)
                return false;
            tokenStore.Save(tokens);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            RefreshGate.Release();
        }
    }
}
