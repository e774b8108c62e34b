using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Hts.App.Services;

/// <summary>
/// 앱 내부 이벤트 로그. 메모리 링버퍼(UI MonitorPanel 표시용, 최근 1000건) + 파일
/// (%LOCALAPPDATA%\Hts\logs\hts-yyyyMMdd.log, 날짜별 파일, 외부 패키지 없는 자체 구현).
/// 토큰/끝점/식별자는 Mask() 로 숨김 처리 후 저장한다.
/// </summary>
public sealed class AppLogService : IDisposable
{
    private const int MaxEntries = 1000;

    /// <summary>
    /// Applied in this order: URLs, JWT-shaped tokens, then key=value secrets, which keep the key
    /// name. For example "pwd: abc" becomes "pwd=[숨김]".
    /// </summary>
    private static readonly Regex UrlRegex = new(@"\b(?:wss?|https?)://\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex JwtRegex = new(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*", RegexOptions.Compiled);
    private static readonly Regex SecretParamRegex = new(@"\b(token|password|passwd|pwd|secret|appkey|appsecret)\s*[=:]\s*[^\s&""']+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly object SensitiveGate = new();
    /// <summary>
    /// Shared by every instance; entries are never removed.
    /// </summary>
    private static readonly List<string> SensitiveValues = [];

    private readonly object _gate = new();
    private readonly Queue<LogEntry> _buffer = new();

    /// <summary>
    /// Bounded at 10000 lines; TryAdd drops new lines when full rather than blocking the caller.
    /// </summary>
    private readonly BlockingCollection<string> _fileQueue = new(10000);
    private readonly Task _fileWriter;

    public event Action<LogEntry>? EntryAdded;

    public AppLogService(string? logDirectory = null)
    {
        var dir = logDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hts", "logs");

        string? filePath = null;
        try
        {
            Directory.CreateDirectory(dir);
            filePath = Path.Combine(dir, $"hts-{DateTime.Now:yyyyMMdd}.log");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 파일 로그 경로를 만들 수 없으면 메모리 로그만 사용
        }

        // Started even when filePath is null so the queue is still drained and TryAdd keeps
        // succeeding.
        _fileWriter = Task.Run(() => WriteFileLoop(filePath));
    }

    /// <summary>앱 시작/슬러그 리로드 등에 등록한 민감 문자열(슬러그/응답 token)을 로그에서 숨김 처리 대상으로 추가.</summary>
    public static void RegisterSensitiveValue(string? value)
    {
        // Values shorter than 4 characters are rejected, since replacing them would mask ordinary
        // text.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 4)
            return;

        lock (SensitiveGate)
        {
            if (!SensitiveValues.Contains(value))
                SensitiveValues.Add(value);
        }
    }

    public void Info(string category, string message) => Write(AppLogLevel.Info, category, message);

    public void Warn(string category, string message) => Write(AppLogLevel.Warn, category, message);

    public void Error(string category, string message) => Write(AppLogLevel.Error, category, message);

    public void Write(AppLogLevel level, string category, string message)
    {
        // Masked before it reaches the buffer, the file or subscribers.
        var entry = new LogEntry(DateTime.Now, level, category, Mask(message));

        lock (_gate)
        {
            _buffer.Enqueue(entry);
            while (_buffer.Count > MaxEntries)
                _buffer.Dequeue();
        }

        _fileQueue.TryAdd($"{entry.Time:yyyy-MM-dd HH:mm:ss.fff} [{entry.Level}] [{entry.Category}] {entry.Message}");

        try
        {
            // Raised on the caller's thread, so UI subscribers must marshal themselves.
            EntryAdded?.Invoke(entry);
        }
        catch
        {
            // 로그의 UI 구독자 예외가 호출부로 전파되지 않게 차단 (로그는 best-effort 관측 수단)
        }
    }

    public IReadOnlyList<LogEntry> Snapshot()
    {
        lock (_gate)
            return _buffer.ToArray();
    }

    public void Clear()
    {
        lock (_gate)
            _buffer.Clear();
    }

    public static string Mask(string message)
    {
        var masked = UrlRegex.Replace(message, "[주소 숨김]");
        masked = JwtRegex.Replace(masked, "[토큰 숨김]");
        masked = SecretParamRegex.Replace(masked, m => $"{m.Groups[1].Value}=[숨김]");

        lock (SensitiveGate)
        {
            foreach (var value in SensitiveValues)
                masked = masked.Replace(value, "[숨김]", StringComparison.OrdinalIgnoreCase);
        }

        return masked;
    }

    private void WriteFileLoop(string? filePath)
    {
        foreach (var line in _fileQueue.GetConsumingEnumerable())
        {
            // Lines are still consumed and discarded when no file path could be built.
            if (filePath is null)
                continue;

            try
            {
                // The file name is fixed when the service starts, so a session running past
                // midnight keeps writing to the starting day's file.
                File.AppendAllText(filePath, line + Environment.NewLine);
            }
            catch
            {
                // 로그 파일 기록 실패는 조용히 무시 (UI/주문 흐름과 무관)
            }
        }
    }

    public void Dispose()
    {
        _fileQueue.CompleteAdding();
        try
        {
            // The loop ends once the queue is drained after CompleteAdding; the wait is capped at
            // 2 seconds.
            _fileWriter.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // 앱 종료 시점 파일 쓰레드 종료 대기 (최대 2초) — 미완료분은 유실 허용
        }

        _fileQueue.Dispose();
    }
}
