using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Hts.App.Styles;
using Hts.Core.Models;

namespace Hts.App.ViewModels;

/// <summary>
/// 호가 그리드 행 하나의 뷰모델 — 현재가(호가 메시지로 즉시 갱신)·전일비·부호·stale 상태.
/// 등락구분 부호는 2=상승, 없음=중립, 그 외=하락 색으로 표시한다. stale이면 stale 색을 쓴다.
/// 메시지에 값이 없으면 이전 값을 유지한다.
/// </summary>
public partial class QuoteViewModel : ObservableObject
{
    /// <summary>호가 뷰에 표시할 종목.</summary>
    public StockInfo Stock { get; }

    public string StCode => Stock.StCode;

    /// <summary>표시용 종목명(read 시점 EffectiveName에 위임).</summary>
    public string StName => Stock.EffectiveName;

    /// <summary>체결구분(VENUE) 라벨 — KOSPI/KOSDAQ/미국/업비트/바이낸스/해외선물.</summary>
    public string VenueLabel
    {
        get
        {
            var code = Stock.StTrchcd ?? "";
            // Any unlisted market type is labelled 해외선물; a null or unmatched code gives KOSPI or
            // 업비트.
            return Stock.MarketType switch
            {
                "KR_STOCK" => code == "K3_" ? "KOSDAQ" : "KOSPI",
                "US_STOCK" => "미국",
                "CRYPTO"   => code == "BINANCE" ? "바이낸스" : "업비트",
                _          => "해외선물",
            };
        }
    }

    public string PriceFormat { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPriceText))]
    private decimal? _currentPrice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChangeRateText))]
    private decimal? _changeRate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceBrush))]
    private string? _directionSign;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceBrush))]
    private bool _isStale;

    /// <summary>
    /// Shows "-" until a price has ever arrived.
    /// </summary>
    public string CurrentPriceText => CurrentPrice?.ToString(PriceFormat) ?? "-";

    public string ChangeRateText => ChangeRate?.ToString("N2") ?? "-";

    /// <summary>
    /// Stale overrides direction, so a stale row loses its up/down colour until a tick or a
    /// non-stale snapshot arrives.
    /// </summary>
    public Brush PriceBrush => IsStale ? UiBrushes.Stale
        : DirectionSign switch
        {
            // "1" is the upper limit and "3" unchanged.
            "1" or "2" => UiBrushes.Up,
            "3" or null => UiBrushes.Neutral,
            _ => UiBrushes.Down,
        };

    public QuoteViewModel(StockInfo stock)
    {
        Stock = stock;
        // The format is fixed at construction, so a later tick-size change is not reflected.
        PriceFormat = PriceFormatHelper.ForTickSize(stock.StTickSize);
    }

    /// <summary>호가 메시지 한 건 적용 — stale 해제, 값이 없는 항목은 이전 값 유지.</summary>
    public void ApplyPrice(PriceTickBody price)
    {
        IsStale = false;
        // Null fields never clear a value, so a shown price or sign only changes when a later
        // message supplies one; DirectionSign, once set, can never return to null.
        CurrentPrice = price.CurrentPrice ?? CurrentPrice;
        ChangeRate = price.Rate ?? ChangeRate;
        DirectionSign = price.DirectionSign ?? DirectionSign;
    }

    /// <summary>quote_response 스냅샷 적용 — 스냅샷의 stale 상태를 따르고, 값이 없는 항목은 이전 값 유지.</summary>
    public void ApplySnapshot(QuoteSnapshotDto snapshot)
    {
        // Unlike ApplyPrice, a snapshot can set stale back to true while still keeping or
        // refreshing the values.
        IsStale = snapshot.Stale;
        CurrentPrice = snapshot.CurPrice ?? CurrentPrice;
        ChangeRate = snapshot.Rate ?? ChangeRate;
        DirectionSign = snapshot.Sign ?? DirectionSign;
    }
}
