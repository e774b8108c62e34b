/*
 * Body sent to amend an order; the attributes set the JSON keys, so renaming a property leaves the
 * wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for the order amend endpoint.
/// </summary>
public sealed class ModifyOrderRequest
{
    /// <summary>
    /// Sent under the key "orderCd".
    /// </summary>
    [JsonPropertyName("orderCd")]
    public required string OrderCode { get; set; }

    [JsonPropertyName("stockCode")]
    public required string StockCode { get; set; }

    /// <summary>
    /// Written as a JSON number, unlike the string price in LimitOrderRequest.
    /// </summary>
    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("gbn")]
    public int Gbn { get; set; }
}
