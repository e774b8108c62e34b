/*
 * One entry read from mixed snake_case and camelCase JSON keys. The string properties start as
 * null!, so a missing key leaves them null despite their non-nullable type.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// A single myorder snapshot entry.
/// </summary>
public sealed class MyOrder
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("jongmok")]
    public string Jongmok { get; set; } = null!;

    [JsonPropertyName("stName")]
    public string StName { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("price_type")]
    public int PriceType { get; set; }

    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("order_cd")]
    public string OrderCode { get; set; } = null!;

    /// <summary>
    /// Count and price are decimal, so fractional quantities and exact prices deserialize without
    /// binary rounding.
    /// </summary>
    [JsonPropertyName("order_cnt")]
    public decimal OrderCount { get; set; }

    [JsonPropertyName("order_sise")]
    public decimal OrderPrice { get; set; }

    [JsonPropertyName("stoploss")]
    public int StopLoss { get; set; }
}
