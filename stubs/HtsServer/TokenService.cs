// Part of the HtsServer stand-in for the trading backend: access (JWT) and refresh tokens.
using System.Security.Cryptography;
using Hts.Core.Models;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Hts.Server;

/// <summary>
/// 액세스 토큰(JWT HS256, "sub" = 사용자 ID, 짧은 만료)과 회전식 리프레시 토큰을 발급·검증한다.
/// </summary>
public sealed class TokenService
{
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(7);
    private readonly object _gate = new();
    private readonly Dictionary<string, (string UserId, DateTime ExpiresUtc)> _refreshTokens = new(StringComparer.Ordinal);
    private readonly TimeSpan _accessLifetime;

    public TokenService(IConfiguration configuration)
    {
        // Every run signs with a new key, so tokens die with the process.
        SigningKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        _accessLifetime = TimeSpan.FromSeconds(configuration.GetValue("Jwt:AccessTokenSeconds", 900));
    }

    public SymmetricSecurityKey SigningKey { get; }

    /// <summary>New access and refresh tokens for a user.</summary>
    public TokenResponse Issue(string userId)
    {
        var now = DateTime.UtcNow;
        var access = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object> { ["sub"] = userId },
            IssuedAt = now,
            NotBefore = now,
            Expires = now + _accessLifetime,
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256),
        });
        var refresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (_gate)
            _refreshTokens[refresh] = (userId, now + RefreshLifetime);
        return new TokenResponse { AccessToken = access, RefreshToken = refresh };
    }

    /// <summary>
    /// Exchanges a valid refresh token for new tokens; the old one is used up. Null when it is
    /// unknown, used or expired.
    /// </summary>
    public TokenResponse? Refresh(string? refreshToken)
    {
        string userId;
        lock (_gate)
        {
            if (refreshToken is null || !_refreshTokens.Remove(refreshToken, out var entry) || entry.ExpiresUtc <= DateTime.UtcNow)
                return null;
            userId = entry.UserId;
        }
        return Issue(userId);
    }
}
