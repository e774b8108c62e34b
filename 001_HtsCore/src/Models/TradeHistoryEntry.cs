/*
 * Deserialization target for one historical order row. It maps snake_case keys for fills,
 * commission, profit and loss and balance onto decimal and int properties.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// A history order entry.
/// </summary>
public sealed class TradeHistoryEntry
{
    [JsonPropertyName("jongmok")]
    public string Jongmok { get; set; } = null!;

    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("order_cd")]
    public string OrderCode { get; set; } = null!;

    [JsonPropertyName("order_cnt")]
    public decimal OrderCount { get; set; }

    [JsonPropertyName("order_sise")]
    public decimal OrderPrice { get; set; }

    [JsonPropertyName("price_type")]
    public int PriceType { get; set; }

    [JsonPropertyName("average_price")]
    public decimal AveragePrice { get; set; }

    /// <summary>
    /// Overnight is an int, so a JSON true or false here fails deserialization.
    /// </summary>
    [JsonPropertyName("overnight")]
    public int Overnight { get; set; }

    [JsonPropertyName("commission")]
    public decimal Commission { get; set; }

    [JsonPropertyName("profit_loss")]
    public decimal ProfitLoss { get; set; }

    [JsonPropertyName("total_profit_loss")]
    public decimal TotalProfitLoss { get; set; }

    /// <summary>
    /// ReceptionStatus is a string while Gubun and PriceType are ints, so a numeric
    /// reception_status in the JSON would not deserialize into it.
    /// </summary>
    [JsonPropertyName("reception_status")]
    public string ReceptionStatus { get; set; } = null!;

    [JsonPropertyName("treaty_cnt")]
    public decimal TreatyCount { get; set; }

    [JsonPropertyName("add_time")]
    public string AddTime { get; set; } = null!;

    [JsonPropertyName("balance")]
    public decimal Balance { get; set; }
}
