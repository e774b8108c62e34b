/*
 * Body with one optional limit, written as JSON null when unset.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

public sealed class ChatSearchRequest
{
    [JsonPropertyName("limit")]
    public int? Limit { get; set; }
}
