using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 사용자 계좌 정보.
/// </summary>
public sealed class AccountInfo
{
    /// <summary>
    /// Null while no account is registered.
    /// </summary>
    [JsonPropertyName("accountNo")]
    public string? AccountNo { get; set; }
}
