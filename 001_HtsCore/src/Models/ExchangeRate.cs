/*
 * Carries the USD and HKD rates read from JSON; a key the server leaves out stays 0.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 원화 기준 환율.
/// </summary>
public sealed class ExchangeRate
{
    [JsonPropertyName("usd")]
    public decimal Usd { get; set; }

    [JsonPropertyName("hkd")]
    public decimal Hkd { get; set; }

    /// <summary>
    /// Kept as the server's text, not parsed.
    /// </summary>
    [JsonPropertyName("updateTime")]
    public string? UpdateTime { get; set; }
}
