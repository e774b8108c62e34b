namespace Hts.Core.Realtime;

/// <summary>
/// 실시간 세션 진단 이벤트 수준.
/// </summary>
public enum DiagnosticLevel
{
    /// <summary>정보</summary>
    Info,
    /// <summary>경고</summary>
    Warning,
}
