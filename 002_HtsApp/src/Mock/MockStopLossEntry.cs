/*
 * Display row for a take-profit/stop-loss order. Quantity, fill price, completion time, status and
 * the active flag are settable, so the entry can be updated in place as the order progresses.
 */
using System.Windows.Media;

namespace Hts.App.Mock;

public sealed class MockStopLossEntry
{
    public required string OrderCode { get; init; }
    public required string StName { get; init; }
    public required bool IsBuy { get; init; }
    /// <summary>
    /// Settable, unlike the other order fields, so the quantity can change after the entry is
    /// created.
    /// </summary>
    public required decimal Quantity { get; set; }
    public required decimal AvgPrice { get; init; }
    public decimal ProfitPrice { get; init; }
    public decimal LossPrice { get; init; }
    public decimal? TreatyPrice { get; set; }
    public required DateTime AddTime { get; init; }
    public DateTime? CompleteTime { get; set; }
    public required string StatusText { get; set; }
    public bool Active { get; set; }

    public string SideText => IsBuy ? "매수" : "매도";
    /// <summary>
    /// Zero or a negative value shows "-". Otherwise up to four decimals are shown without trailing
    /// zeros, so 1.5 shows as "1.5".
    /// </summary>
    public string QuantityText => Quantity > 0 ? Quantity.ToString("0.####") : "-";
    /// <summary>
    /// A zero ProfitPrice means no take-profit level and shows "-". Otherwise it is grouped with up
    /// to two decimals, so 2660.5 shows as "2,660.5".
    /// </summary>
    public string ProfitPriceText => ProfitPrice > 0 ? ProfitPrice.ToString("#,##0.##") : "-";
    /// <summary>
    /// Follows the same rule as ProfitPriceText: zero means no stop level and shows "-".
    /// </summary>
    public string LossPriceText => LossPrice > 0 ? LossPrice.ToString("#,##0.##") : "-";
    public Brush SideBrush => IsBuy ? Styles.UiBrushes.Up : Styles.UiBrushes.Down;
}
