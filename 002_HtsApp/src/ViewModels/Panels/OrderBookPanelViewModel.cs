using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 호가 패널 — 레벨 선택은 가격 지정으로, 퀵 주문은 해당 가격·잔량으로 주문 초안 서비스에 넘긴다.
/// </summary>
public partial class OrderBookPanelViewModel : ObservableObject
{
    private readonly SelectedSymbolService _selectedSymbol;
    private readonly OrderDraftService _draftService;
    private readonly IDisposable _tickSubscription;
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private string _priceFormat = "N2";
    private string _remainFormat = "N0";

    /// <summary>표시 호가 수 — 실제 호가 아래에 합성 호가를 붙여 한쪽당 40개로 채운다.</summary>
    private const int LevelCount = 40;
    private const int RealLevelCount = 5;

    public OrderBookPanelViewModel(IQuoteSource quoteSource, SelectedSymbolService selectedSymbol, OrderDraftService draftService)
    {
        _selectedSymbol = selectedSymbol;
        _draftService = draftService;

        _tickSubscription = quoteSource.Ticks.Subscribe(new ActionObserver<QuoteTick>(OnTick));
        _selectedSymbol.Changed += OnSelectedSymbolChanged;
        // 패널이 종목 선택 뒤에 만들어질 수 있으므로, 현재 종목을 곧바로 반영한다.
        if (_selectedSymbol.Current is not null)
        {
            // This applies the current symbol right away, which resets every row to the new
            // symbol's formats.
            SetSymbol(_selectedSymbol.Current);
        }
    }

    /// <summary>호가 행은 항상 40개이며, 실제 호가 아래 행은 합성 호가로 채운다.</summary>
    public ObservableCollection<OrderBookLevelViewModel> AskLevels { get; } =
        new(Enumerable.Range(0, LevelCount).Select(_ => new OrderBookLevelViewModel { IsAskSide = true }));

    public ObservableCollection<OrderBookLevelViewModel> BidLevels { get; } =
        new(Enumerable.Range(0, LevelCount).Select(_ => new OrderBookLevelViewModel()));

    [ObservableProperty] private StockInfo? _symbol;
    [ObservableProperty] private string _currentPriceText = "-";
    [ObservableProperty] private string _changeRateText = string.Empty;

    /// <summary>등락 부호 — 바뀌면 PriceBrush도 함께 갱신된다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceBrush))]
    private string? _directionSign;
    [ObservableProperty] private string _askTotalText = "-";
    [ObservableProperty] private string _bidTotalText = "-";
    [ObservableProperty] private GridLength _askRatioLength = new(1.0, GridUnitType.Star);
    [ObservableProperty] private GridLength _bidRatioLength = new(1.0, GridUnitType.Star);

    /// <summary>중앙 모드면 매도 행이 남는 높이를 채워 하단에 붙는다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AskRowHeight), nameof(AskLevelsAlignment))]
    private bool _centerCurrentPrice;

    /// <summary>중앙 모드면 매도 영역이 남는 높이를 차지하고, 아니면 내용 높이만큼만 쓴다.</summary>
    public GridLength AskRowHeight => CenterCurrentPrice ? new GridLength(1.0, GridUnitType.Star) : GridLength.Auto;
    public VerticalAlignment AskLevelsAlignment => CenterCurrentPrice ? VerticalAlignment.Bottom : VerticalAlignment.Top;

    /// <summary>현재가 글자색 — "1"(상한)·"2"는 상승, "3"(보합)이나 부호가 없으면 보합, 그 밖은 하락색이다.</summary>
    public Brush PriceBrush => DirectionSign switch
    {
        "1" or "2" => UiBrushes.Up,
        "3" or null => UiBrushes.Neutral,
        _ => UiBrushes.Down,
    };

    [RelayCommand]
    private void PickPrice(OrderBookLevelViewModel? level)
    {
        // Rows without a price, such as cleared rows, ignore clicks.
        if (level?.Price is { } price)
        {
            _draftService.RequestPricePick(price, level.IsAskSide);
        }
    }

    [RelayCommand]
    private void QuickOrder(OrderBookLevelViewModel? level)
    {
        // A quick order needs both a price and a positive remain. Empty or zero rows do nothing.
        if (level?.Price is { } price && level.Remain is > 0)
        {
            _draftService.RequestQuickOrder(price, level.Remain.Value, level.IsAskSide);
        }
    }

    private void OnSelectedSymbolChanged(object? sender, StockInfo? stock) => SetSymbol(stock);

    private void SetSymbol(StockInfo? stock)
    {
        Symbol = stock;
        // The price format follows the symbol's tick size, and the ask and bid rows reuse it on
        // each book update.
        _priceFormat = PriceFormatHelper.ForTickSize(stock!.StTickSize);
        // 가상화폐는 소수 수량을 반올림해 숨기지 않고 4자리까지 보인다.
        _remainFormat = stock.MarketType == "CRYPTO" ? "#,##0.####" : "N0";
        CurrentPriceText = "-";
        ChangeRateText = string.Empty;
        DirectionSign = null;
        AskTotalText = "-";
        BidTotalText = "-";
        foreach (var lv in AskLevels.Concat(BidLevels))
        {
            // The format is set before Clear, so every row uses the new symbol's quantity format.
            lv.RemainFormat = _remainFormat;
            lv.Clear();
        }
    }

    private void OnTick(QuoteTick tick)
    {
        // Ticks may arrive off the UI thread, so they are posted to the context captured at
        // construction. If the view model was built with no context, ticks are never applied.
        _uiContext?.Post(_ => ApplyTick(tick), null);
    }

    /// <summary>
    /// 선택 종목의 틱만 반영한다 — 시세가 실린 틱이면 현재가·등락률·부호만 갱신하고,
    /// 시세가 없을 때만 호가를 갱신한다.
    /// </summary>
    private void ApplyTick(QuoteTick tick)
    {
        // Ticks for other instruments, and any tick before a symbol is set, are ignored.
        if (Symbol is null || tick.TrKey != Symbol.StCode)
        {
            return;
        }

        if (tick.Price is { } price)
        {
            if (price.CurrentPrice is { } current)
            {
                CurrentPriceText = current.ToString(_priceFormat);
            }

            if (price.Rate is { } rate)
            {
                ChangeRateText = $"{rate:N2}%";
            }

            // A price tick without a sign keeps the previous colour instead of falling back to
            // neutral.
            DirectionSign = price.DirectionSign ?? DirectionSign;
            // A tick that carries a price is never treated as order-book data, even if it also has
            // a book.
            return;
        }

        if (tick.OrderBook is { } book)
        {
            ApplyOrderBook(book);
        }
    }

    /// <summary>
    /// 실제 5호가에 합성 호가를 덧붙여 양쪽 40행을 채우고, 총잔량·매도/매수 비율·잔량 막대를 갱신한다.
    /// 매도는 행[39-i], 매수는 행[i]에 놓는다.
    /// </summary>
    private void ApplyOrderBook(OrderBookBody book)
    {
        // 합성 호가의 가격 간격 — 종목의 틱크기 값의 역수를 쓴다.
        var tick = decimal.One / Symbol!.StTickSize;

        // Slots 0–4 hold the real levels, with 0 the best price. Slots 5–39 are filled by the loop
        // below, and each derives from slot 4's price.
        var asks = new (decimal? Price, decimal? Remain, decimal? Count)[LevelCount];
        asks[0] = (book.OfferPrice1, book.OfferRemain1, book.OfferCount1);
        asks[1] = (book.OfferPrice2, book.OfferRemain2, book.OfferCount2);
        asks[2] = (book.OfferPrice3, book.OfferRemain3, book.OfferCount3);
        asks[3] = (book.OfferPrice4, book.OfferRemain4, book.OfferCount4);
        asks[4] = (book.OfferPrice5, book.OfferRemain5, book.OfferCount5);

        var bids = new (decimal? Price, decimal? Remain, decimal? Count)[LevelCount];
        bids[0] = (book.BidPrice1, book.BidRemain1, book.BidCount1);
        bids[1] = (book.BidPrice2, book.BidRemain2, book.BidCount2);
        bids[2] = (book.BidPrice3, book.BidRemain3, book.BidCount3);
        bids[3] = (book.BidPrice4, book.BidRemain4, book.BidCount4);
        bids[4] = (book.BidPrice5, book.BidRemain5, book.BidCount5);

        // 실제 5호가 뒤를 5번째 호가에서 한 단계씩 멀어지는 가격으로 채우고, 잔량·건수는 실제 호가를 5개 주기로 돌려 줄여 쓴다.
        for (var i = RealLevelCount; i < LevelCount; i++)
        {
            // Levels cycle through the real levels in groups of five: level 5 copies the best
            // level (0), and level 9 copies level 4. The step keeps growing, so level 5 sits one
            // tick past level 4 and level 39 sits 35 ticks past it.
            var source = i % RealLevelCount;
            var step = i - RealLevelCount + 1;
            asks[i] = (
                asks[4].Price + tick * step,
                Synthesize(asks[source].Remain, i),
                Synthesize(asks[source].Count, i));
            bids[i] = (
                bids[4].Price - tick * step,
                Synthesize(bids[source].Remain, i),
                Synthesize(bids[source].Count, i));
        }

        for (var i = 0; i < LevelCount; i++)
        {
            // Ask slot i goes to row 39-i, so the best ask lands in the bottom row next to the
            // best bid in BidLevels[0].
            AskLevels[39 - i].Set(asks[i].Price, asks[i].Remain, asks[i].Count, _priceFormat);
            BidLevels[i].Set(bids[i].Price, bids[i].Remain, bids[i].Count, _priceFormat);
        }

        var askSum = asks.Sum(o => o.Remain ?? 0);
        var bidSum = bids.Sum(b => b.Remain ?? 0);
        AskTotalText = askSum.ToString(_remainFormat);
        BidTotalText = bidSum.ToString(_remainFormat);

        // 양쪽 총잔량 합에 대한 매도 비율로 비율 막대를 나눈다.
        var totalRemain = askSum + bidSum;
        // With both totals at zero, the bar splits evenly rather than dividing by zero. For
        // example, an ask total of 300 and a bid total of 100 give star widths of 0.75 and 0.25.
        var askRatio = totalRemain == 0 ? 0.5 : (double)(askSum / totalRemain);
        AskRatioLength = new GridLength(askRatio, GridUnitType.Star);
        BidRatioLength = new GridLength(1 - askRatio, GridUnitType.Star);

        // One shared maximum scales both sides, so bar lengths can be compared across asks and
        // bids.
        var max = Math.Max(asks.Max(o => o.Remain ?? 0), bids.Max(o => o.Remain ?? 0));
        // This keeps the division below from dividing by zero when every remain is empty or zero.
        // In that case every bar is 0.
        if (max <= 0)
        {
            max = 1;
        }

        for (var i = 0; i < LevelCount; i++)
        {
            AskLevels[39 - i].SetBar((double)((asks[i].Remain ?? 0) / max));
            BidLevels[i].SetBar((double)((bids[i].Remain ?? 0) / max));
        }
    }

    /// <summary>합성 호가의 잔량·건수 — 레벨 5개마다 0.15씩 덜고 레벨 번호에 따라 0.9~1.05배로 흔들며, 최소 1로 반올림한다. 난수가 아니라 레벨 번호로 정해져 같은 입력이면 숫자가 그대로다.</summary>
    private static decimal? Synthesize(decimal? baseValue, int level)
    {
        if (baseValue is null)
        {
            return null;
        }

        // Integer division, so the decay stays the same across each group of five levels. For
        // example, level 5 has decay 1 and wave 0.95, giving factor 0.8075, so a base of 100
        // becomes 81. From level 35 on, the decay is 7 and the factor turns negative, so the
        // result is always clamped to 1.
        var decay = level / 5;
        var wave = 0.9m + 0.05m * (level % 4);
        var factor = (1 - 0.15m * decay) * wave;
        // Math.Round here uses the default to-even rounding. A null base stays null, so an empty
        // real level yields empty synthetic levels.
        return Math.Max(1, Math.Round(baseValue.Value * factor));
    }
}
