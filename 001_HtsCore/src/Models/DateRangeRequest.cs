using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for range-based read endpoints.
/// Dates are YYYYMMDD.
/// </summary>
public sealed class DateRangeRequest
{
    /// <summary>
    /// Both dates are required at construction; nothing here checks the YYYYMMDD format.
    /// </summary>
    [JsonPropertyName("startDate")]
    public required string StartDate { get; set; }

    [JsonPropertyName("endDate")]
    public required string EndDate { get; set; }
}
