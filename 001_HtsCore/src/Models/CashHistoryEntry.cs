using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 입출금 신청 이력의 한 행.
/// </summary>
public sealed class CashHistoryEntry
{
    [JsonPropertyName("add_time")]
    public string AddTime { get; set; } = null!;

    /// <summary>
    /// Null while the request is still pending.
    /// </summary>
    [JsonPropertyName("update_time")]
    public string? UpdateTime { get; set; }

    /// <summary>1 = deposit, 2 = withdrawal (<see cref="CashGubun"/>).</summary>
    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("request_amount")]
    public decimal RequestAmount { get; set; }

    /// <summary><see cref="CashStatus"/> as a number.</summary>
    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("memo")]
    public string? Memo { get; set; }
}
