/*
 * Deserialization target for an order row. It adds fee and currency fields to the jongmok, status,
 * price, count, gubun and order code keys that the other order rows share.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

public sealed class OvernightOrder
{
    [JsonPropertyName("jongmok")]
    public string Jongmok { get; set; } = null!;

    [JsonPropertyName("stName")]
    public string StName { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("order_sise")]
    public decimal OrderPrice { get; set; }

    [JsonPropertyName("order_cnt")]
    public decimal OrderCount { get; set; }

    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("order_cd")]
    public string OrderCode { get; set; } = null!;

    /// <summary>
    /// FeeType and Currency are nullable, unlike the other strings, so an absent or null key is
    /// expected.
    /// </summary>
    [JsonPropertyName("feeType")]
    public string? FeeType { get; set; }

    [JsonPropertyName("feeKrw")]
    public decimal FeeKrw { get; set; }

    [JsonPropertyName("feeRate")]
    public decimal FeeRate { get; set; }

    /// <summary>
    /// PointValue, FeeKrw and FeeRate stay 0 when their keys are missing.
    /// </summary>
    [JsonPropertyName("pointValue")]
    public decimal PointValue { get; set; }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }
}
