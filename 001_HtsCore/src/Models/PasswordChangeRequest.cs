using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Body for the password change endpoint.
/// </summary>
public sealed class PasswordChangeRequest
{
    [JsonPropertyName("currentPassword")]
    public required string CurrentPassword { get; set; }

    [JsonPropertyName("newPassword")]
    public required string NewPassword { get; set; }
}
