namespace Hts.App.Services;

/// <summary>
/// UI 字級。
/// </summary>
public enum UiFontLevel
{
    /// <summary>
    /// Implicit values follow declaration order; Small is zero and the default.
    /// </summary>
    Small,
    Medium,
    Large,
    ExtraLarge
}
