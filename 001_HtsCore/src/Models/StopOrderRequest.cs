using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for a TP/SL (stop) order on a filled order.
/// </summary>
public sealed class StopOrderRequest
{
    [JsonPropertyName("stockCode")]
    public required string StockCode { get; set; }

    [JsonPropertyName("orderCd")]
    public required string OrderCode { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("gbn")]
    public int Gbn { get; set; }

    /// <summary>Take-profit amount; 0 leaves it off.</summary>
    [JsonPropertyName("profitAmount")]
    public decimal ProfitAmount { get; set; }

    /// <summary>Stop-loss amount; 0 leaves it off.</summary>
    [JsonPropertyName("lossAmount")]
    public decimal LossAmount { get; set; }
}
