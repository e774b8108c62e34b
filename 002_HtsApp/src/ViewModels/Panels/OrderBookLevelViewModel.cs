/*
 * Holds the state of one order-book level: its price, the remaining quantity with an optional
 * count, and the display text for each. It also holds two star widths that split the row between a
 * filled bar and empty space. Set updates the price, quantity and count but does not change the
 * bar, which is set only through SetBar.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 호가 한 단계 — 가격, 잔량(건수)과 잔량 막대 폭.
/// </summary>
public partial class OrderBookLevelViewModel : ObservableObject
{
    /// <summary>null 은 가격 없음.</summary>
    public decimal? Price { get; private set; }

    [ObservableProperty]
    private string _priceText = string.Empty;

    /// <summary>매도 호가 단계 여부.</summary>
    public bool IsAskSide { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainText))]
    private decimal? _remain;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainText))]
    private decimal? _count;

    public string RemainFormat { get; set; } = "N0";

    /// <summary>
    /// With Remain 1500, Count 3 and the default format, this shows "1,500 (3)" under a culture
    /// that groups digits with commas; a missing count shows the quantity alone.
    /// </summary>
    public string RemainText => Remain == null
        ? string.Empty
        : Count == null
            ? Remain.Value.ToString(RemainFormat)
            : $"{Remain.Value.ToString(RemainFormat)} ({Count.Value:N0})";

    /// <summary>레벨 한 단계 값 반영.</summary>
    public void Set(decimal? price, decimal? remain, decimal? count, string priceFormat)
    {
        Price = price;
        PriceText = price?.ToString(priceFormat) ?? string.Empty;
        Remain = remain;
        Count = count;
    }

    public void Clear()
    {
        Price = null;
        PriceText = string.Empty;
        Remain = null;
        Count = null;
        // Clear also empties the bar, unlike Set.
        SetBar(0);
    }

    /// <summary>잔량 막대 채움 비율(0~1)을 막대/빈칸의 Star 폭으로 나눈다.</summary>
    public void SetBar(double fraction)
    {
        // Out-of-range input is clamped, so 1.4 gives a full bar and -0.2 gives an empty one.
        fraction = Math.Clamp(fraction, 0, 1);
        BarLength = new GridLength(fraction, GridUnitType.Star);
        // The two star widths always add up to 1, so 0.25 gives the bar a quarter of the row and
        // the empty part three quarters.
        EmptyLength = new GridLength(1 - fraction, GridUnitType.Star);
    }

    /// <summary>
    /// A new level starts with an empty bar (0 and 1 star) until SetBar is called.
    /// </summary>
    [ObservableProperty]
    private GridLength _barLength = new(0, GridUnitType.Star);

    [ObservableProperty]
    private GridLength _emptyLength = new(1, GridUnitType.Star);
}
