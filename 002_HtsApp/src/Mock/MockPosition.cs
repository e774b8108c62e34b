/*
 * Display row for an open position that derives side text, brushes, stop-button text and
 * entry-time text from fixed init-only values.
 */
using System.Windows.Media;

namespace Hts.App.Mock;

public sealed class MockPosition
{
    public required string StCode { get; init; }
    public required string StName { get; init; }
    public required bool IsBuy { get; init; }
    public required decimal Quantity { get; init; }
    public required decimal AvgPrice { get; init; }
    public required decimal CurrentPrice { get; init; }
    public required decimal ProfitLoss { get; init; }
    public string? OrderCode { get; init; }
    public bool HasStopLoss { get; init; }
    /// <summary>
    /// The button text switches to "수정" once a stop-loss exists, and shows "TP/SL" otherwise.
    /// </summary>
    public string StopButtonText => HasStopLoss ? "수정" : "TP/SL";
    public DateTime? EntryTime { get; init; }
    /// <summary>
    /// A null EntryTime shows "-". Otherwise it is formatted as month-day and hour:minute, with no
    /// year.
    /// </summary>
    public string EntryTimeText => EntryTime?.ToString("MM-dd HH:mm") ?? "-";

    public string SideText => IsBuy ? "매수" : "매도";
    public Brush SideBrush => IsBuy ? Styles.UiBrushes.Up : Styles.UiBrushes.Down;
    /// <summary>
    /// A ProfitLoss of exactly zero counts as a gain and uses the Up brush.
    /// </summary>
    public Brush ProfitBrush => ProfitLoss >= 0 ? Styles.UiBrushes.Up : Styles.UiBrushes.Down;
}
