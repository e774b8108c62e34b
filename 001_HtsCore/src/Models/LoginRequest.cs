using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 로그인 요청 본문.
/// </summary>
public sealed class LoginRequest
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = null!;

    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;
}

/// <summary>
/// 토큰 갱신 요청 본문.
/// </summary>
public sealed class RefreshTokenRequest
{
    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = null!;
}
