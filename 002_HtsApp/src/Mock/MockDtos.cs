/*
 * Display models for mock trade and cash history rows. Raw values are set once through init
 * accessors, and required members must be assigned when the object is created. Computed read-only
 * properties turn those values into Korean labels, formatted text and up/down brushes for binding.
 */
using System.Windows.Media;
using Hts.App.Styles;

namespace Hts.App.Mock;

/// <summary>체결 내역 항목(화면 바인딩)</summary>
public sealed class MockTradeEntry
{
    /// <summary>
    /// Required but nullable: the initializer must assign Time explicitly, though it may assign
    /// null.
    /// </summary>
    public required DateTime? Time { get; init; }
    public required string StName { get; init; }
    public required bool IsBuy { get; init; }
    public required decimal Quantity { get; init; }
    public required decimal Price { get; init; }
    public required decimal ProfitLoss { get; init; }
    // 체결 세부 컬럼
    public string? OrderCode { get; init; }
    public decimal OrderPrice { get; init; }
    public bool IsMarket { get; init; }
    public decimal Commission { get; init; }
    public decimal TotalProfitLoss { get; init; }
    public int Overnight { get; init; }
    public string? ReceptionStatus { get; init; }
    public decimal TreatyCount { get; init; }
    public decimal Balance { get; init; }

    /// <summary>표시 문자열</summary>
    public string SideText => IsBuy ? "매수" : "매도";
    /// <summary>
    /// A market order shows the market label in place of a price; a limit order shows its price
    /// with group separators and two decimals in the current culture.
    /// </summary>
    public string OrderPriceText => IsMarket ? "시장가" : OrderPrice.ToString("N2");
    public string PriceTypeText => IsMarket ? "시장가" : "지정가";
    /// <summary>
    /// Any nonzero Overnight shows "Y", and zero shows blank text.
    /// </summary>
    public string OvernightText => Overnight == 0 ? string.Empty : "Y";
    /// <summary>
    /// The stored sign of Commission is ignored and the value is always shown as negative or zero,
    /// e.g. 1200 or -1200 both become "-1,200".
    /// </summary>
    public string CommissionText => (-System.Math.Abs(Commission)).ToString("N0");

    public Brush SideBrush => IsBuy ? UiBrushes.Up : UiBrushes.Down;
    /// <summary>
    /// Zero profit gets the up brush, the same as a gain.
    /// </summary>
    public Brush ProfitBrush => ProfitLoss >= 0m ? UiBrushes.Up : UiBrushes.Down;
    public Brush TotalProfitBrush => TotalProfitLoss >= 0m ? UiBrushes.Up : UiBrushes.Down;
}

/// <summary>입출금 내역 항목(화면 바인딩)</summary>
public sealed class MockCashEntry
{
    public required DateTime Time { get; init; }
    public required bool IsDeposit { get; init; }
    public required decimal Amount { get; init; }
    public required string StatusText { get; init; }

    public string GubunText => IsDeposit ? "입금" : "출금";
}
