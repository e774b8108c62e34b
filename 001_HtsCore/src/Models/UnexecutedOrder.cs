/*
 * Minimal order row with five fields. Unlike the other order rows it has no order code, so rows
 * cannot be matched by one.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

public sealed class UnexecutedOrder
{
    [JsonPropertyName("jongmok")]
    public string Jongmok { get; set; } = null!;

    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("order_cnt")]
    public decimal OrderCount { get; set; }

    [JsonPropertyName("order_sise")]
    public decimal OrderPrice { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }
}
