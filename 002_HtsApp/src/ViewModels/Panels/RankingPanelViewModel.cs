/*
 * Keeps a ranking grid over every stock the list provider returns and orders it by change rate,
 * volume or trading value. Rows are loaded once, filled from a price snapshot, then updated by
 * real-time ticks that are posted to the captured UI context. Sorting is done by the collection's
 * default view with one descending sort description picked by the selected tab, and ranks are
 * renumbered from the view's order after each refresh. Ticks only mark the order dirty, so a
 * one-second timer re-sorts at most once per interval, while a tab change re-sorts at once.
 * Choosing a row passes its stock to the shared selection service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.ViewModels.Panels;

/// <summary>조건순위 탭의 종목 한 행.</summary>
public partial class RankingRowViewModel : ObservableObject
{
    public StockInfo Stock { get; }
    public string StCode => Stock.StCode;
    public string StName => Stock.EffectiveName;

    /// <summary>종목의 호가 단위에 맞춘 가격 포맷 문자열.</summary>
    public string PriceFormat { get; }

    [ObservableProperty]
    private int _rank;

    /// <summary>
    /// A price change also raises TradingValue and its text, because that value is price times
    /// volume.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPriceText), nameof(TradingValue), nameof(TradingValueText))]
    private decimal? _currentPrice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChangeRateText))]
    private decimal? _changeRate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VolumeText), nameof(TradingValue), nameof(TradingValueText))]
    private decimal? _volume;

    /// <summary>'1'상한/'2'상승/'3'보합/'4'하한/'5'하락.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceBrush))]
    private string? _directionSign;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceBrush))]
    private bool _isStale;

    /// <summary>
    /// A null price shows as "-" instead of a formatted zero.
    /// </summary>
    public string CurrentPriceText => CurrentPrice?.ToString(PriceFormat) ?? "-";

    /// <summary>"-2.50" (부호 문자는 DirectionSign 브러시/부호 문자로 이미 구분됨).</summary>
    public string ChangeRateText => ChangeRate?.ToString("N2") ?? "-";

    /// <summary>거래량을 축약 표기로 나타낸다.</summary>
    public string VolumeText => Volume is { } v ? NumberFormatHelper.Compact(v) : "-";

    /// <summary>현재가×거래량. 클라이언트가 직접 계산한다.</summary>
    public decimal? TradingValue => CurrentPrice is { } p && Volume is { } v ? p * v : null;

    public string TradingValueText => TradingValue is { } tv ? NumberFormatHelper.Compact(tv) : "-";

    /// <summary>
    /// Signs "1" (upper limit) and "2" draw as up, "3" (unchanged) and no sign as neutral, and the
    /// rest as down; a stale row ignores the sign entirely.
    /// </summary>
    public Brush PriceBrush => IsStale ? UiBrushes.Stale : DirectionSign switch
    {
        "1" or "2" => UiBrushes.Up,
        "3" or null => UiBrushes.Neutral,
        _ => UiBrushes.Down,
    };

    public RankingRowViewModel(StockInfo stock)
    {
        Stock = stock;
        // The format is fixed once per row from the stock's tick size and is not recomputed later.
        PriceFormat = PriceFormatHelper.ForTickSize(stock.StTickSize);
    }

    /// <summary>
    /// Each field falls back to its current value when the tick leaves it null, so a partial tick
    /// (e.g. Rate null) keeps the earlier rate. A tick always clears the stale flag.
    /// </summary>
    public void ApplyPrice(PriceTickBody price)
    {
        IsStale = false;
        CurrentPrice = price.CurrentPrice ?? CurrentPrice;
        ChangeRate = price.Rate ?? ChangeRate;
        Volume = price.AccVolume ?? Volume;
        DirectionSign = price.DirectionSign ?? DirectionSign;
    }

    /// <summary>
    /// Unlike a tick, the stale flag is copied from the snapshot, so a stale snapshot keeps the row
    /// grey while its other fields merge the same null-keeping way.
    /// </summary>
    public void ApplySnapshot(QuoteSnapshotDto snapshot)
    {
        IsStale = snapshot.Stale;
        CurrentPrice = snapshot.CurPrice ?? CurrentPrice;
        ChangeRate = snapshot.Rate ?? ChangeRate;
        Volume = snapshot.Volume ?? Volume;
        DirectionSign = snapshot.Sign ?? DirectionSign;
    }
}

/// <summary>조건순위 탭 — 등록종목 전체를 등락률/거래량/거래대금 순으로 정렬해 표시. 거래량은 틱의 누적거래량을 쓴다.</summary>
public partial class RankingPanelViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on how often tick updates reorder the grid.
    /// </summary>
    private static readonly TimeSpan SortInterval = TimeSpan.FromSeconds(1);

    private readonly IStockListProvider _stockListProvider;
    private readonly IQuoteSnapshotSource _snapshotSource;
    private readonly SelectedSymbolService _selectedSymbol;
    private readonly AppLogService? _log;
    private readonly IDisposable _tickSubscription;
    private readonly DispatcherTimer _sortTimer;
    /// <summary>
    /// Captured in the constructor, so the view model must be built on the UI thread; if it is
    /// null, ticks are never applied.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Maps a stock code to its row for tick and snapshot lookup. If the list repeats a code, the
    /// later row wins here while both stay in Rows.
    /// </summary>
    private readonly Dictionary<string, RankingRowViewModel> _rowsByCode = new();
    /// <summary>
    /// Set by posted ticks and cleared by the sort timer, both on the UI thread.
    /// </summary>
    private bool _sortDirty;

    public ObservableCollection<RankingRowViewModel> Rows { get; } = new();
    public ICollectionView RowsView { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRateTab), nameof(IsVolumeTab), nameof(IsValueTab), nameof(VolumeColumnHeader), nameof(ShowTradingValue))]
    private string _selectedTab = "등락률";

    public bool IsRateTab
    {
        get => SelectedTab == "등락률";
        // Only a true value switches tabs, so a radio button being unchecked does not reset the
        // selection.
        set { if (value) SelectedTab = "등락률"; }
    }

    public bool IsVolumeTab
    {
        get => SelectedTab == "거래량";
        set { if (value) SelectedTab = "거래량"; }
    }

    public bool IsValueTab
    {
        get => SelectedTab == "거래대금";
        set { if (value) SelectedTab = "거래대금"; }
    }

    /// <summary>거래량 탭이면 "거래량", 거래대금 탭이면 "거래대금" — 같은 열 하나가 현재 탭에 맞춰 값과 헤더를 함께 바꾼다.</summary>
    public string VolumeColumnHeader => IsValueTab ? "거래대금" : "거래량";

    /// <summary>거래대금 탭일 때만 열의 셀 값(거래량→거래대금)과 머리글을 함께 전환해 보여준다 — 값만 바꾸고 머리글을 그대로 두면 거래량 숫자가 '거래대금'이라는 헤더 아래 잘못 놓이기 때문.</summary>
    public bool ShowTradingValue => IsValueTab;

    [ObservableProperty] private RankingRowViewModel? _selectedRow;

    public RankingPanelViewModel(
        IStockListProvider stockListProvider,
        IQuoteSnapshotSource snapshotSource,
        IQuoteSource quoteSource,
        SelectedSymbolService selectedSymbol,
        AppLogService? log = null)
    {
        _stockListProvider = stockListProvider;
        _snapshotSource = snapshotSource;
        _selectedSymbol = selectedSymbol;
        _log = log;
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // The sort description is set before any rows exist so the view is ordered from the first
        // load.
        ApplySort();

        _tickSubscription = quoteSource.Ticks.Subscribe(new Hts.Core.Realtime.ActionObserver<QuoteTick>(OnTick));

        _sortTimer = new DispatcherTimer { Interval = SortInterval };
        _sortTimer.Tick += (_, _) =>
        {
            // Idle seconds with no ticks skip the refresh and rank renumbering.
            if (!_sortDirty) return;
            _sortDirty = false;
            Resort();
        };
        _sortTimer.Start();

        // Not awaited; list failures are caught and logged inside LoadAsync.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            foreach (var stock in await _stockListProvider.GetStockListAsync())
            {
                var row = new RankingRowViewModel(stock);
                Rows.Add(row);
                _rowsByCode[stock.StCode] = row;
            }

            // The snapshot is applied before the first Resort so the initial ranks use snapshot
            // values rather than empty rows.
            await ApplySnapshotAsync();
            Resort();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            _log?.Warn("조건순위", $"종목 목록 조회 실패 ({ex.GetType().Name}): {ex.Message}");
        }
    }

    private async Task ApplySnapshotAsync()
    {
        try
        {
            var snapshots = await _snapshotSource.GetSnapshotAsync();
            foreach (var snapshot in snapshots)
            {
                // Snapshot entries for codes with no row are ignored.
                if (_rowsByCode.TryGetValue(snapshot.StCode, out var row)) row.ApplySnapshot(snapshot);
            }
        }
        catch (Exception ex)
        {
            // 스냅숏 조회에 실패해도 이후 실시간 틱이 채워주므로 중단 없이 계속 진행.
            _log?.Warn("조건순위", $"가격 스냅숏 조회 실패 ({ex.GetType().Name}): {ex.Message} — 실시간 틱 대기로 전환");
        }
    }

    private void ApplySort()
    {
        // An unknown tab name falls back to sorting by change rate.
        var property = SelectedTab switch
        {
            "거래량" => nameof(RankingRowViewModel.Volume),
            "거래대금" => nameof(RankingRowViewModel.TradingValue),
            _ => nameof(RankingRowViewModel.ChangeRate),
        };
        RowsView.SortDescriptions.Clear();
        RowsView.SortDescriptions.Add(new SortDescription(property, global::System.ComponentModel.ListSortDirection.Descending));
    }

    private void Resort()
    {
        // Refresh re-sorts on current values, and ranks follow the view order: rows viewed as A,
        // B, C get ranks 1, 2, 3.
        RowsView.Refresh();
        var rank = 0;
        foreach (RankingRowViewModel row in RowsView) row.Rank = ++rank;
    }

    private void OnTick(QuoteTick tick)
    {
        // Ticks without a price body carry nothing this grid shows.
        if (tick.Price is null) return;
        // The dictionary and row properties are only touched on the UI thread, so the update is
        // posted there.
        _uiContext?.Post(_ =>
        {
            if (_rowsByCode.TryGetValue(tick.TrKey, out var row))
            {
                row.ApplyPrice(tick.Price);
                // Only marks the order dirty; the timer re-sorts within about one second.
                _sortDirty = true;
            }
        }, null);
    }

    partial void OnSelectedTabChanged(string value)
    {
        // A new tab changes the sort key and re-ranks immediately instead of waiting for the
        // timer.
        ApplySort();
        Resort();
    }

    partial void OnSelectedRowChanged(RankingRowViewModel? value)
    {
        // Clearing the selection is not forwarded; the last chosen symbol stays selected.
        if (value is not null) _selectedSymbol.Select(value.Stock);
    }
}
