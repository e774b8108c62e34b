/*
 * Display row for an unfilled order, holding immutable order fields plus text and a brush derived
 * from them for binding.
 */
using System.Windows.Media;

namespace Hts.App.Mock;

public sealed class MockPendingOrder
{
    public required string StCode { get; init; }
    public required string StName { get; init; }
    public required bool IsBuy { get; init; }
    public bool IsMarket { get; init; }
    public required decimal Price { get; init; }
    public required decimal Quantity { get; init; }
    public required DateTime Time { get; init; }
    public string? OrderCode { get; init; }

    public string SideText => IsBuy ? "매수" : "매도";
    /// <summary>
    /// Buys use the Up brush and sells use the Down brush, the same mapping the other mock row
    /// types use.
    /// </summary>
    public Brush SideBrush => IsBuy ? Styles.UiBrushes.Up : Styles.UiBrushes.Down;
    /// <summary>
    /// Market orders show "시장가" instead of the price, so Price is still required but not displayed
    /// for them.
    /// </summary>
    public string PriceText => IsMarket ? "시장가" : Price.ToString("N2");
    public string TimeText => Time.ToString("HH:mm:ss");
}
