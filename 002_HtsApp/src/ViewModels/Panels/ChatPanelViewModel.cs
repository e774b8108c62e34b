/*
 * Drives a chat panel. When the panel opens, it loads the user profile and message history, then
 * starts a socket run. Incoming messages and connection changes from that run are marshalled to
 * the UI context and appended as rows. Rows are grouped under date separator rows, and a
 * one-minute timer removes messages older than thirty minutes and then any separator left with
 * nothing under it. Text sent through the socket is shown at once and remembered, so the socket's
 * echo of the same text is swallowed once. With no socket, the panel runs locally and fakes an
 * agent reply a second after each send.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using System.Windows.Media;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.ViewModels.Panels;

public partial class ChatPanelViewModel : ObservableObject, IPanelActivationAware
{
    private readonly IChatSource _source;
    private readonly IUserProfileSource _userProfile;
    private readonly ChatSocket? _socket;
    private readonly AppLogService? _log;
    private static readonly CultureInfo Korean = CultureInfo.GetCultureInfo("ko-KR");
    /// <summary>
    /// History older than this is skipped on load, and the prune timer removes it later. Ages are
    /// measured in local time against DateTime.Now.
    /// </summary>
    private static readonly TimeSpan MessageRetention = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Starts in the constructor, so pruning runs every minute whether or not the panel is open.
    /// </summary>
    private readonly DispatcherTimer _pruneTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Captured on the constructing thread. When it is null, PostToUi runs actions inline on
    /// whatever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Texts sent through the socket whose echo has not come back yet. Each own-message echo
    /// removes one matching entry, so sending the same text twice needs two echoes to clear both.
    /// </summary>
    private readonly List<string> _pendingSentContents = new();
    /// <summary>
    /// Non-null only while a socket run is meant to be live. OnPanelClosed nulls it, and
    /// OnSocketConnectionChanged relies on that to ignore late events.
    /// </summary>
    private CancellationTokenSource? _socketRunCts;
    private Task? _socketRunTask;
    /// <summary>
    /// Incremented by every SetStatus, so only the most recent message's five-second clear actually
    /// fires.
    /// </summary>
    private int _statusVersion;
    private string _userId = string.Empty;
    /// <summary>
    /// Header of the last separator added. AppendMessage adds a new separator only when a message's
    /// label differs from this.
    /// </summary>
    private string _lastDateLabel = string.Empty;
    public ObservableCollection<ChatRow> Rows { get; } = new();

    [ObservableProperty]
    private string _draft = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isBlocked;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isConnected;

    [ObservableProperty]
    private string _connectionText = "연결 대기";

    [ObservableProperty]
    private Brush _connectionBrush = UiBrushes.Neutral;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// ViewModel에서 View(스크롤 조작)에 요청하는 유일한 채널. MVVM을 유지하기
    /// 위해 View 직접 참조 대신 이벤트 + View가 구독하는 방식을 쓴다.
    /// </summary>
    public event Action? ScrollToEndRequested;

    /// <summary>
    /// Socket and log are optional. Without a socket, none of the socket events are wired and
    /// sending stays local.
    /// </summary>
    public ChatPanelViewModel(
        IChatSource source,
        IUserProfileSource userProfile,
        ChatSocket? socket = null,
        AppLogService? log = null)
    {
        _source = source;
        _userProfile = userProfile;
        _socket = socket;
        _log = log;

        _pruneTimer.Tick += (_, _) => PruneExpired();
        _pruneTimer.Start();

        if (_socket is not null)
        {
            _socket.MessageReceived += OnSocketMessage;
            _socket.ConnectionChanged += OnSocketConnectionChanged;
            // Unlike ConnectionChanged, this handler is not gated on an active run, so an expired
            // login is shown even after the panel closes.
            _socket.LoggedOut += (_, _) => PostToUi(() =>
            {
                IsConnected = false;
                ConnectionText = "인증 만료 — 재로그인 필요";
                ConnectionBrush = UiBrushes.Down;
            });
            // Runs on whichever thread the socket raises it on; it only writes to the log and
            // touches no bound state.
            _socket.Diagnostic += (level, message) =>
            {
                if (level == DiagnosticLevel.Warning) _log?.Warn("상담", message);
                else _log?.Info("상담", message);
            };
        }
    }

    public void OnPanelOpened()
    {
        // Not awaited, so the panel returns before the profile and history have loaded.
        _ = ActivateAsync();
    }

    public void OnPanelClosed()
    {
        // _socketRunTask is kept after cancelling, so the next ActivateAsync can wait for the old
        // run to finish winding down.
        _socketRunCts?.Cancel();
        _socketRunCts?.Dispose();
        _socketRunCts = null;
        IsConnected = false;
        ConnectionText = "연결 대기";
        ConnectionBrush = UiBrushes.Neutral;
    }

    private async Task ActivateAsync()
    {
        var user = await _userProfile.GetUserAsync();
        if (user is null)
            SetStatus("사용자 정보를 불러오지 못했습니다. 상담 이력의 내/상담원 구분이 부정확할 수 있습니다.");

        // Level 8 leaves the panel blocked: SendCommand is disabled, and neither history nor the
        // socket is started.
        if (user?.UserLevel == 8)
        {
            IsBlocked = true;
            return;
        }
        IsBlocked = false;
        // An empty id makes IsMine fall back to treating every sender other than admin as the
        // user.
        _userId = user?.UserId ?? string.Empty;

        // History is reloaded on every open, replacing the rows shown before.
        await LoadHistoryAsync();

        if (_socket is null)
        {
            // 소켓 미연결(샘플 모드): 로컬에서만 표시.
            IsConnected = true;
            ConnectionText = "샘플 데이터";
            ConnectionBrush = UiBrushes.Connected;
            return;
        }

        // 이전 접속이 정리 중일 수 있으므로 완료를 기다린 뒤 새 run을 시작한다.
        var previousTask = _socketRunTask;
        if (previousTask is not null && !previousTask.IsCompleted)
        {
            // For example, opening the panel twice without a close in between reaches this return
            // on the second call.
            if (_socketRunCts is not null && !_socketRunCts.IsCancellationRequested)
                return; // 다른 경로가 이미 새 run을 시작함.
            // Failures of the old run are ignored; the only goal is to wait until it has ended.
            try { await previousTask; } catch (Exception) { }
        }
        _socketRunCts = new CancellationTokenSource();
        _socketRunTask = _socket.RunAsync(_socketRunCts.Token);
    }

    private async Task LoadHistoryAsync()
    {
        IReadOnlyList<ChatMessageEntry> history;
        try
        {
            history = await _source.GetHistoryAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus($"상담 이력 조회 실패: {ex.Message}");
            return;
        }

        // Rows are cleared only after a successful fetch, so a failed reload leaves the earlier
        // rows in place.
        Rows.Clear();
        _pendingSentContents.Clear();
        _lastDateLabel = string.Empty;
        foreach (var message in history)
        {
            var timestamp = ParseTimestamp(message.Timestamp);
            // A message whose timestamp cannot be parsed is always kept. A parsed one that is 40
            // minutes old is skipped.
            if (timestamp.HasValue && DateTime.Now - timestamp.Value > MessageRetention)
                continue;
            AppendMessage(message, timestamp);
        }
        if (Rows.Count > 0)
            ScrollToEndRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Whitespace-only input does nothing and leaves the draft untouched.
        var content = Draft.Trim();
        if (content.Length == 0)
            return;

        if (_socket is null)
        {
            AppendMine(content);
            Draft = string.Empty;
            _ = SimulateAdminReplyAsync();
            return;
        }

        // On failure the draft is kept, so the user can retry the same text.
        if (!await _socket.SendMessageAsync(content))
        {
            SetStatus("상담 연결이 준비되지 않았습니다. 잠시 후 다시 시도해 주세요.");
            return;
        }

        // Recorded before the row is added so that the socket's echo of this text is recognised
        // and dropped.
        _pendingSentContents.Add(content);
        AppendMine(content);
        Draft = string.Empty;
    }

    private bool CanSend() => IsConnected && !IsBlocked;

    private void OnSocketMessage(object? sender, ChatMessageEntry message)
    {
        PostToUi(() =>
        {
            // A pending match means SendAsync already added this row. Other own messages, such as
            // ones sent from elsewhere, are still appended.
            if (IsMine(message.Sender))
            {
                var content = message.Content ?? string.Empty;
                if (_pendingSentContents.Remove(content)) return;
            }
            AppendMessage(message);
            ScrollToEndRequested?.Invoke();
        });
    }

    private void OnSocketConnectionChanged(object? sender, bool connected)
    {
        PostToUi(() =>
        {
            // OnPanelClosed가 run을 취소해도 전환 이벤트가 대기열에 남아 상태를 덮어쓸 수 있다.
            if (_socketRunCts is null) return;
            IsConnected = connected;
            ConnectionText = connected ? "실시간 연결됨" : "연결 끊김 — 재접속 시도 중";
            ConnectionBrush = connected ? UiBrushes.Connected : UiBrushes.Down;
        });
    }

    private bool IsMine(string sender)
    {
        // With a known id, only an exact match counts as the user's own message.
        if (_userId.Length > 0)
            return sender == _userId;

        // 사용자 정보 조회 실패 시 user_id를 알 수 없어 내/상담원 판별을 발신자
        // 문자열 비교로 대신한다(상담원 발신은 항상 admin).
        return sender != "admin";
    }

    private void AppendMine(string content) =>
        AppendMessage(new ChatMessageEntry
        {
            Sender = _userId.Length > 0 ? _userId : "test",
            Content = content,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        });

    /// <summary>소켓 미연결 샘플 모드 전용 — 상담원 답변을 흉내낸다.</summary>
    private async Task SimulateAdminReplyAsync()
    {
        // The continuation resumes on the caller's synchronization context, so Rows is changed on
        // the UI thread when the command runs there.
        await Task.Delay(TimeSpan.FromSeconds(1));
        AppendMessage(new ChatMessageEntry
        {
            Sender = "admin",
            Content = "안녕하세요, 고객님. 확인 후 답변드리겠습니다. (샘플 응답)",
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        });
        ScrollToEndRequested?.Invoke();
    }

    private void AppendMessage(ChatMessageEntry message)
    {
        AppendMessage(message, ParseTimestamp(message.Timestamp));
    }

    private void AppendMessage(ChatMessageEntry message, DateTime? timestamp)
    {
        // A null timestamp gives the fixed live label, so consecutive unparseable messages share
        // one separator.
        var date = timestamp?.ToString("yyyy년 M월 d일 (ddd)", Korean) ?? "실시간";
        if (date != _lastDateLabel)
        {
            _lastDateLabel = date;
            Rows.Add(new ChatRow { IsDateSeparator = true, HeaderText = date });
        }
        Rows.Add(new ChatRow
        {
            IsMine = IsMine(message.Sender),
            Content = message.Content ?? string.Empty,
            TimeText = timestamp?.ToString("HH:mm") ?? string.Empty,
            Timestamp = timestamp,
        });
    }

    private void PruneExpired()
    {
        var cutoff = DateTime.Now - MessageRetention;
        // Iterates backwards so that RemoveAt does not shift rows not yet visited. Rows without a
        // timestamp are never pruned.
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            var row = Rows[i];
            if (!row.IsDateSeparator && row.Timestamp is { } timestamp && timestamp < cutoff)
                Rows.RemoveAt(i);
        }
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            // Drops separators that end the list or sit directly before another separator. For
            // example, [S1, old, S2, new] becomes [S1, S2, new], and then [S2, new].
            if (Rows[i].IsDateSeparator && (i == Rows.Count - 1 || Rows[i + 1].IsDateSeparator))
                Rows.RemoveAt(i);
        }
        // Resynced so the next message gets a fresh separator if its date header was removed. When
        // no separators remain, the empty label forces one.
        _lastDateLabel = Rows.LastOrDefault(r => r.IsDateSeparator)?.HeaderText ?? string.Empty;
    }

    private static DateTime? ParseTimestamp(string? timestamp)
    {
        // A value with no offset is read as UTC and then converted to local time. Null or
        // unparseable input yields null.
        return DateTime.TryParse(
            timestamp,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed.ToLocalTime()
            : null;
    }

    private void PostToUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        // Always posts, even from the UI thread, so the action runs after the current work
        // completes.
        _uiContext.Post(_ => action(), null);
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
        // For example, if two messages are set two seconds apart, the first delay sees a newer
        // version, so the second message stays visible for a full five seconds.
        var version = ++_statusVersion;
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
        {
            if (version == _statusVersion) PostToUi(() => StatusMessage = string.Empty);
        }, TaskScheduler.Default);
    }

}
