using System.Net;
using System.Text.Json;

namespace Hts.Core.Api;

/// <summary>
/// 서버가 실패 상태로 답했을 때의 예외. <see cref="Exception.Message"/>는 사용자에게 그대로 보인다.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// 실패 응답에서 예외를 만든다. 본문이 {"message": ...} JSON이면 그 값을, 아니면 본문 텍스트를,
    /// 본문이 비었으면 상태 코드를 메시지로 쓴다.
    /// </summary>
    public static async Task<ApiException> FromResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        var message = body;
        if (body.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString()!;
            }
            catch (JsonException)
            {
                // Not JSON after all: the raw text stays the message.
            }
        }
        if (message.Length == 0)
            message = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();
        return new ApiException(response.StatusCode, message);
    }
}
