using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// One row of the open position list.
/// </summary>
public sealed class PositionEntry
{
    [JsonPropertyName("stCode")]
    public string StCode { get; set; } = null!;

    [JsonPropertyName("stName")]
    public string StName { get; set; } = null!;

    /// <summary>
    /// Signed contract count: positive = long, negative = short.
    /// </summary>
    [JsonPropertyName("netQty")]
    public decimal NetQty { get; set; }

    /// <summary>
    /// Decimal, so the average price keeps its full precision from the JSON.
    /// </summary>
    [JsonPropertyName("avgPrice")]
    public decimal AvgPrice { get; set; }

    [JsonPropertyName("margin")]
    public decimal Margin { get; set; }

    /// <summary>
    /// An int defaulting to 0 when absent, unlike the request's default of 1.
    /// </summary>
    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    /// <summary>
    /// When the position was first established (may be null).
    /// </summary>
    [JsonPropertyName("firstEntryAt")]
    public DateTime? FirstEntryAt { get; set; }
}
