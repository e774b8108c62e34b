namespace Hts.App.Services;

/// <summary>
/// Toast 嚴重度。
/// </summary>
public enum ToastKind
{
    /// <summary>
    /// Info is zero, so an unset ToastKind reads as Info.
    /// </summary>
    Info,
    Success,
    Warning,
    Error
}
