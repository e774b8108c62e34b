using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 로그인 사용자 정보.
/// </summary>
public sealed class UserInfo
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = null!;

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    /// <summary>
    /// Level 8 is a blocked user (no chat).
    /// </summary>
    [JsonPropertyName("userLevel")]
    public int UserLevel { get; set; }
}
