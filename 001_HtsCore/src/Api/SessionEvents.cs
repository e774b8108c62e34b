namespace Hts.Core.Api;

/// <summary>
/// 세션 만료 시 LoggedOut 이벤트를 발생시켜 구독자에게 전달하는 타입.
/// </summary>
public sealed class SessionEvents
{
    /// <summary>
    /// 세션 만료 시 구독자에게 발생.
    /// </summary>
    public event EventHandler? LoggedOut;

    /// <summary>
    /// 세션 만료를 알린다 — 네비게이션/정리는 구독부에서 수행.
    /// </summary>
    public void RaiseLoggedOut() => LoggedOut?.Invoke(this, EventArgs.Empty);
}
