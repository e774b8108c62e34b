using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 상담 채팅 메시지 한 건.
/// </summary>
public sealed class ChatMessageEntry
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// The sender's user id; the counsellor sends as "admin".
    /// </summary>
    [JsonPropertyName("sender")]
    public string Sender { get; set; } = null!;

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    /// <summary>
    /// ISO 8601 time; without a zone it is taken as UTC.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }
}
