using System.Text.Json;
using Hts.Core.Models;

namespace Hts.Core.Realtime;

/// <summary>
/// 상담 채팅 소켓({ApiBaseUrl}/ws/chat). 보낸 메시지는 서버가 저장한 뒤 같은 사용자에게 되돌려 준다.
/// </summary>
public sealed class ChatSocket(
    string apiBaseUrl,
    Func<CancellationToken, Task<string?>> userId,
    Func<CancellationToken, Task<string?>> accessToken,
    Func<CancellationToken, Task<bool>> tryRefresh)
    : UserSocket(apiBaseUrl, "/ws/chat", userId, accessToken, tryRefresh)
{
    /// <summary>받은 채팅 메시지(내 메시지의 에코 포함, 수신 스레드).</summary>
    public event EventHandler<ChatMessageEntry>? MessageReceived;

    /// <summary>연결됨(true)·끊김(false).</summary>
    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>로그로 남길 연결 진단.</summary>
    public event Action<DiagnosticLevel, string>? Diagnostic;

    /// <summary>
    /// 메시지를 보낸다. 연결돼 있지 않으면 false.
    /// </summary>
    public Task<bool> SendMessageAsync(string content) =>
        SendTextAsync(JsonSerializer.Serialize(new { content }));

    protected override void OnMessage(string frame)
    {
        ChatMessageEntry? message;
        try
        {
            message = JsonSerializer.Deserialize<ChatMessageEntry>(frame);
        }
        catch (JsonException)
        {
            Diagnostic?.Invoke(DiagnosticLevel.Warning, "채팅 프레임을 읽지 못했습니다.");
            return;
        }
        if (message is not null)
            MessageReceived?.Invoke(this, message);
    }

    protected override void OnConnectionChanged(bool connected) => ConnectionChanged?.Invoke(this, connected);

    protected override void OnDiagnostic(DiagnosticLevel level, string message) => Diagnostic?.Invoke(level, message);
}
