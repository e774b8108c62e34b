using System.Text;
using System.Text.Json;

namespace Hts.Core.Auth;

/// <summary>
/// JWT 액세스 토큰의 페이로드를 (서명 검증 없이) 읽는다.
/// </summary>
public static class JwtHelper
{
    /// <summary>The user id (the "sub" claim), or null for a missing or unreadable token.</summary>
    public static string? GetUserId(string? accessToken)
    {
        var parts = accessToken?.Split('.');
        if (parts is not { Length: 3 })
            return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("sub", out var sub) && sub.ValueKind == JsonValueKind.String
                ? sub.GetString()
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
