/*
 * Leverage and margin settings read from JSON; any key the server leaves out stays false or 0.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 거래 설정(레버리지·증거금률).
/// </summary>
public sealed class TradeConfig
{
    [JsonPropertyName("leverageEnabled")]
    public bool LeverageEnabled { get; set; }

    [JsonPropertyName("maxLeverage")]
    public int MaxLeverage { get; set; }

    [JsonPropertyName("marginRate")]
    public decimal MarginRate { get; set; }
}
