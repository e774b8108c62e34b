/*
 * Serializes a single required order code under the JSON key orderCd.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

public sealed class CancelOrderRequest
{
    [JsonPropertyName("orderCd")]
    public required string OrderCode { get; set; }
}
