/*
 * Chart drawing styles a panel can use: Candle or Line.
 */
namespace Hts.App.Panels;

public enum ChartKind
{
    Candle,
    Line,
}
