namespace Hts.Core.Models;

/// <summary>
/// 큰 수를 억·만 단위로 줄여 표시한다.
/// </summary>
public static class NumberFormatHelper
{
    /// <summary>
    /// 123,456,789 gives "1.23억", 45,600 gives "4.56만", smaller values are shown whole.
    /// </summary>
    public static string Compact(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= 100_000_000m)
            return $"{value / 100_000_000m:0.##}억";
        if (abs >= 10_000m)
            return $"{value / 10_000m:0.##}만";
        return value.ToString("#,##0.####");
    }
}
