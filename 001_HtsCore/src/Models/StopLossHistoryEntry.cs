/*
 * Holds two deserialization targets. StopLossHistoryEntry maps snake_case tick and price fields
 * plus time strings. OrderEventMessage maps an event whose price and quantity may arrive as JSON
 * strings.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

public sealed class StopLossHistoryEntry
{
    [JsonPropertyName("orderCd")]
    public string OrderCode { get; set; } = null!;

    [JsonPropertyName("stName")]
    public string StName { get; set; } = null!;

    [JsonPropertyName("jongmok")]
    public string Jongmok { get; set; } = null!;

    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// Ticks are ints while the matching prices are decimals, so a fractional tick value in the
    /// JSON fails deserialization.
    /// </summary>
    [JsonPropertyName("profit_ticks")]
    public int ProfitTicks { get; set; }

    [JsonPropertyName("loss_ticks")]
    public int LossTicks { get; set; }

    [JsonPropertyName("profit_price")]
    public decimal ProfitPrice { get; set; }

    [JsonPropertyName("loss_price")]
    public decimal LossPrice { get; set; }

    [JsonPropertyName("stop_price")]
    public decimal StopPrice { get; set; }

    [JsonPropertyName("avg_price")]
    public decimal AvgPrice { get; set; }

    [JsonPropertyName("treaty_price")]
    public decimal TreatyPrice { get; set; }

    /// <summary>
    /// Times stay raw strings; nothing here parses or checks their format.
    /// </summary>
    [JsonPropertyName("add_time")]
    public string AddTime { get; set; } = null!;

    [JsonPropertyName("complete_time")]
    public string CompleteTime { get; set; } = null!;
}

/// <summary>
/// An order/status change event.
/// </summary>
public sealed class OrderEventMessage
{
    /// <summary>
    /// Status and Gbn are strings here, unlike the int status and gubun fields of the order rows.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = null!;

    [JsonPropertyName("gbn")]
    public string? Gbn { get; set; }

    [JsonPropertyName("buySell")]
    public string BuySell { get; set; } = null!;

    [JsonPropertyName("stockName")]
    public string StockName { get; set; } = null!;

    /// <summary>
    /// Only these two properties accept string numbers, because the class itself has no
    /// number-handling attribute.
    /// </summary>
    [JsonPropertyName("currentPrice")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal CurrentPrice { get; set; }

    [JsonPropertyName("quantity")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Quantity { get; set; }
}
