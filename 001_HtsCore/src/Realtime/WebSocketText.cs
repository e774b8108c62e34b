using System.Net.WebSockets;
using System.Text;

namespace Hts.Core.Realtime;

/// <summary>
/// 웹소켓 텍스트 프레임 송수신 도우미.
/// </summary>
public static class WebSocketText
{
    /// <summary>
    /// 다음 텍스트 메시지 하나를 끝까지 읽는다. 서버가 닫으면 null.
    /// </summary>
    public static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }

    /// <summary>
    /// 텍스트 메시지 하나를 보낸다.
    /// </summary>
    public static Task SendAsync(WebSocket socket, string text, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
}
