using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 로그인·토큰 갱신 응답(eBest 토큰 응답도 같은 모양).
/// </summary>
public sealed class TokenResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = null!;

    /// <summary>
    /// Absent on the eBest token response.
    /// </summary>
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }
}
