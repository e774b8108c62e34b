using System.Net;
using System.Net.WebSockets;

namespace Hts.Core.Realtime;

/// <summary>
/// 사용자별 실시간 소켓(주문 이벤트·채팅)의 공통 접속 루프. 사용자 ID·액세스 토큰으로 접속하고,
/// 서버가 토큰을 거절(401)하면 refresh 후 재접속하며, refresh도 실패하면 <see cref="LoggedOut"/>을 알린다.
/// </summary>
public abstract class UserSocket
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private readonly string _url;
    private readonly Func<CancellationToken, Task<string?>> _userId;
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly Func<CancellationToken, Task<bool>> _tryRefresh;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;

    /// <summary>
    /// 토큰이 거절되고 refresh도 실패했을 때(재로그인 필요).
    /// </summary>
    public event EventHandler? LoggedOut;

    protected UserSocket(
        string apiBaseUrl,
        string path,
        Func<CancellationToken, Task<string?>> userId,
        Func<CancellationToken, Task<string?>> accessToken,
        Func<CancellationToken, Task<bool>> tryRefresh)
    {
        // http(s)://host -> ws(s)://host/ws/...
        var baseUrl = apiBaseUrl.TrimEnd('/');
        _url = (baseUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws") + baseUrl[baseUrl.IndexOf(':')..] + path;
        _userId = userId;
        _accessToken = accessToken;
        _tryRefresh = tryRefresh;
    }

    /// <summary>
    /// 취소될 때까지 접속·수신을 반복한다. 로그인 전, 또는 refresh 실패 뒤 새 로그인 전에는 기다린다.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        string? refusedToken = null;
        while (!ct.IsCancellationRequested)
        {
            var connected = false;
            try
            {
                var userId = await _userId(ct);
                var token = await _accessToken(ct);
                if (userId is not null && token is not null && token != refusedToken)
                {
                    using var socket = new ClientWebSocket();
                    socket.Options.CollectHttpResponseDetails = true;
                    socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
                    try
                    {
                        await socket.ConnectAsync(new Uri($"{_url}?userId={Uri.EscapeDataString(userId)}"), ct);
                    }
                    catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A refresh that fails while another caller already renewed the token still
                        // leaves a usable token for the next attempt.
                        if (!await _tryRefresh(ct) && await _accessToken(ct) == token)
                        {
                            refusedToken = token;
                            OnDiagnostic(DiagnosticLevel.Warning, "인증 만료 — 재로그인 필요");
                            LoggedOut?.Invoke(this, EventArgs.Empty);
                        }
                        throw;
                    }
                    _socket = socket;
                    connected = true;
                    OnConnectionChanged(true);
                    while (await WebSocketText.ReceiveAsync(socket, ct) is { } frame)
                        OnMessage(frame);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                OnDiagnostic(DiagnosticLevel.Warning, $"실시간 연결 실패 ({ex.GetType().Name}): {ex.Message}");
            }
            finally
            {
                if (connected)
                {
                    _socket = null;
                    OnConnectionChanged(false);
                }
            }

            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// 연결돼 있으면 텍스트 메시지 하나를 보낸다. 연결이 없거나 보내기에 실패하면 false.
    /// </summary>
    protected async Task<bool> SendTextAsync(string text)
    {
        if (_socket is not { State: WebSocketState.Open } socket)
            return false;
        await _sendLock.WaitAsync();
        try
        {
            await WebSocketText.SendAsync(socket, text, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>받은 텍스트 프레임 하나(수신 스레드).</summary>
    protected abstract void OnMessage(string frame);

    protected virtual void OnConnectionChanged(bool connected)
    {
    }

    protected virtual void OnDiagnostic(DiagnosticLevel level, string message)
    {
    }
}
