using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 원화 기준 환율.
/// </summary>
public sealed class ExchangeRate
{
    [JsonPropertyName("usd")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Usd { get; set; }

    [JsonPropertyName("hkd")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Hkd { get; set; }

    [JsonPropertyName("updateTime")]
    public string? UpdateTime { get; set; }
}
