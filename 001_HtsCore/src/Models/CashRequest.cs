using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for a deposit or withdrawal request.
/// </summary>
public sealed class CashRequest
{
    [JsonPropertyName("gubun")]
    public int Gubun { get; set; }

    [JsonPropertyName("requestAmount")]
    public long RequestAmount { get; set; }
}
