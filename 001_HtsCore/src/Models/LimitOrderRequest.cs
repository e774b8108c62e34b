using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for the limit order placement endpoint.
/// </summary>
public sealed class LimitOrderRequest
{
    [JsonPropertyName("stockCode")]
    public required string StockCode { get; set; }

    /// <summary>
    /// Sent as an invariant-culture string.
    /// </summary>
    [JsonPropertyName("price")]
    public required string Price { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("gbn")]
    public int Gbn { get; set; }

    [JsonPropertyName("leverage")]
    public int Leverage { get; set; } = 1;

    /// <summary>
    /// Left out of the body when null.
    /// </summary>
    [JsonPropertyName("amount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Amount { get; set; }
}
