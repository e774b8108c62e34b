/*
 * One daily profit row; all four values must be set when the row is created.
 */
namespace Hts.App.ViewModels.Panels;

/// <summary>일별 손익 행(일자·손익·거래 수·누적 손익).</summary>
public sealed class DailyProfitRow
{
    public required DateTime Date { get; init; }
    public required decimal ProfitLoss { get; init; }
    public required int TradeCount { get; init; }
    public required decimal Cumulative { get; init; }
}
