namespace Hts.App.Services;

/// <summary>앱 로그 한 건 — 시각·수준·분류와 숨김 처리된 메시지.</summary>
public sealed record LogEntry(DateTime Time, AppLogLevel Level, string Category, string Message);
