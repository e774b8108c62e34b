namespace Hts.Core.Models;

/// <summary>
/// 종목의 StTickSize(단위당 틱 수)로 가격 표시 형식을 정한다.
/// </summary>
public static class PriceFormatHelper
{
    /// <summary>
    /// Decimals of the price step 1/StTickSize: 4 gives 0.25 (2), 0.001 gives 1000 (0). A zero or
    /// negative tick size gives 2.
    /// </summary>
    public static int DecimalsForTickSize(decimal tickSize) =>
        tickSize <= 0m ? 2 : PriceSanity.FractionDigits(1m / tickSize);

    /// <summary>Number format string for prices, e.g. "N2".</summary>
    public static string ForTickSize(decimal tickSize) => "N" + DecimalsForTickSize(tickSize);
}
