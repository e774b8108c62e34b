/*
 * Flags a price with more decimal places than its tick size. For example, 1.235 against tick 0.01
 * gives 3 > 2.
 */
using System.Globalization;

namespace Hts.Core.Models;
public static class PriceSanity
{
    public static bool HasAnomalousPrecision(decimal price, decimal tickSize)
    {
        // A zero or negative tick never flags.
        if (tickSize <= 0m)
            return false;
        return FractionDigits(price) > FractionDigits(tickSize);
    }

    internal static int FractionDigits(decimal value)
    {
        string s = Math.Abs(value).ToString(CultureInfo.InvariantCulture);
        int dot = s.IndexOf('.');
        if (dot < 0)
            return 0;
        return s[(dot + 1)..].TrimEnd('0').Length;
    }
}
