/*
 * Two notice shapes: a list row with id, subject and date, and a detail with subject and body
 * text.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 공지 목록의 한 행.
/// </summary>
public sealed class Notice
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Null when the row carries no subject.
    /// </summary>
    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    /// <summary>
    /// Kept as the server's text under the snake-case key "add_time".
    /// </summary>
    [JsonPropertyName("add_time")]
    public string AddTime { get; set; } = null!;
}

/// <summary>
/// 공지 상세.
/// </summary>
public sealed class NoticeDetail
{
    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    /// <summary>
    /// Read from the plural key "contents".
    /// </summary>
    [JsonPropertyName("contents")]
    public string? Contents { get; set; }
}
