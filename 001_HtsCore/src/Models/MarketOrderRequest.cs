/*
 * Request body where stock code and quantity are required strings; Gbn and Leverage are always
 * serialized, and Leverage defaults to 1.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for the market order placement endpoint.
/// </summary>
public sealed class MarketOrderRequest
{
    [JsonPropertyName("stockCode")]
    public required string StockCode { get; set; }

    [JsonPropertyName("quantity")]
    public required string Quantity { get; set; }

    [JsonPropertyName("gbn")]
    public int Gbn { get; set; }

    /// <summary>
    /// Left out of the JSON when null, unlike every other property here.
    /// </summary>
    [JsonPropertyName("amount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Amount { get; set; }

    [JsonPropertyName("leverage")]
    public int Leverage { get; set; } = 1;
}
