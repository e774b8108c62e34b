/*
 * Loads candles for the selected symbol at the chosen interval, plus a separate daily series for
 * the unified tab, and keeps both current from quote ticks while marking completed order fills.
 * Every way the symbol gets set runs through OnSymbolChanged, which resets the display and starts
 * both loads: the constructor, the global selection and the stock-list match. Each load bumps its
 * own version counter so a late response for an older symbol or interval is dropped, and failed
 * loads retry on a timer up to a cap. Ticks and order events are posted to the captured
 * SynchronizationContext before touching the lists; tick redraws go through RedrawThrottler, while
 * loads, paging and markers raise CandlesChanged directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.Panels;
using Hts.Core.Models;
using Hts.Core.Realtime;
using Hts.App.Styles;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 차트(Chart) 패널 ViewModel — 종목 헤더 + 시/고/저/현재가/거래량 정보행 +
/// 탭(분석/통합/자리표시자). "분석" 탭은 선택 인터벌의 캔들 차트, "통합" 탭은 일봉을 함께 그리고,
/// 나머지 탭은 자리표시자.
/// 캔들은 체결 틱으로 실시간 갱신.
/// </summary>
public partial class AnalysisChartPanelViewModel : ObservableObject, IDynamicPanelTitle, IChartPanelState, ICloneableChartPanel, IDisposable
{
    /// <summary>
    /// Captured when the view model is constructed; if there is no context then, OnTick and
    /// OnOrderEvent post nothing, so ticks and fill markers are silently ignored.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _uiContext =
        System.Threading.SynchronizationContext.Current;

    /// <summary>일봉 로드 개수.</summary>
    private const int DailyCandleCount = 150;
    /// <summary>
    /// Compared against the string passed to SelectTab and against SelectedTab, so it must match
    /// what the view sends for the unified tab.
    /// </summary>
    private const string UnifiedTabLabel = "통합";
    /// <summary>캔들 로드 재시도 상한.</summary>
    private const int MaxReloadRetries = 12;
    /// <summary>
    /// With MaxReloadRetries at 12, a load that keeps failing is retried every 5 s for about 60 s.
    /// The counters restart on a successful load or a symbol change.
    /// </summary>
    private static readonly TimeSpan ReloadRetryInterval = TimeSpan.FromSeconds(5);
    /// <summary>캔들 시각(KST 벽시계)의 UTC 오프셋.</summary>
    private static readonly TimeSpan KstOffset = TimeSpan.FromHours(9);
    private readonly IChartCandlesSource _chartSource;
    private readonly IStockListProvider _stockListProvider;
    private readonly OrderEventBus _orderEventBus;
    private readonly IDisposable _tickSubscription;
    private readonly RedrawThrottler _redraw;
    /// <summary>
    /// Key is the interval code sent to the chart source, Span is the candle width and Count is
    /// both the initial load size and the base window for tick updates. The constructor and
    /// SetInterval only accept keys in this table, so the Intervals[Interval] lookups elsewhere do
    /// not throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (TimeSpan Span, int Count)> Intervals =
        new Dictionary<string, (TimeSpan, int)>
        {
            ["1"] = (TimeSpan.FromMinutes(1), 300),
            ["3"] = (TimeSpan.FromMinutes(3), 240),
            ["5"] = (TimeSpan.FromMinutes(5), 240),
            ["15"] = (TimeSpan.FromMinutes(15), 200),
            ["30"] = (TimeSpan.FromMinutes(30), 200),
            ["60"] = (TimeSpan.FromMinutes(60), 200),
            ["1D"] = (TimeSpan.FromDays(1), 180),
            ["1W"] = (TimeSpan.FromDays(7), 150),
        };

    /// <summary>
    /// Display names for IntervalLabel; a code missing here is shown as the raw code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IntervalLabels =
        new Dictionary<string, string>
        {
            ["1"] = "1분봉",
            ["3"] = "3분봉",
            ["5"] = "5분봉",
            ["15"] = "15분봉",
            ["30"] = "30분봉",
            ["60"] = "60분봉",
            ["1D"] = "일봉",
            ["1W"] = "주봉",
        };

    /// <summary>
    /// Setting a non-null symbol resets the panel and starts both loads through OnSymbolChanged;
    /// setting null only changes the titles and leaves the previous candles in place.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleText), nameof(PanelTitle))]
    private StockInfo? _symbol;

    /// <summary>
    /// Stays empty until LoadStockListAsync succeeds, and stays empty after a failed load.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<StockInfo> _allStocks = System.Array.Empty<StockInfo>();

    /// <summary>
    /// "-" is the placeholder shown until a load or tick supplies a value; OnSymbolChanged puts
    /// these back.
    /// </summary>
    [ObservableProperty] private string _currentPriceText = "-";
    [ObservableProperty] private string _prevCloseText = "-";
    [ObservableProperty] private string _openText = "-";
    [ObservableProperty] private string _highText = "-";
    [ObservableProperty] private string _lowText = "-";
    [ObservableProperty] private string _volumeText = "-";
    [ObservableProperty] private string _changeText = string.Empty;
    [ObservableProperty] private Brush _changeBrush = UiBrushes.Neutral;

    [ObservableProperty] private bool _isChartLoading;
    /// <summary>
    /// Counts overlapping minute and daily loads so IsChartLoading stays true until the last one
    /// finishes.
    /// </summary>
    private int _activeChartLoads;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IntervalLabel))]
    private string _interval = "5";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCandleKind), nameof(IsLineKind))]
    private ChartKind _chartKind = ChartKind.Candle;

    /// <summary>
    /// Any value other than the analysis or unified labels shows the placeholder view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnalysisTab), nameof(IsUnifiedTab), nameof(IsPlaceholderTab))]
    private string _selectedTab = "분석";

    /// <summary>체결(ord) 중 캔들에 마커를 찍을 구분(gbn) — 전량/지정가/청산/강제청산.</summary>
    private static readonly HashSet<string> FillGbns =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "marketOrder", "limit", "clearing", "liquidation", "stl_execute",
        };
    /// <summary>
    /// Starts as the sum of the loaded candles' volumes and then grows by each tick's volume delta.
    /// </summary>
    private double _totalVolume;

    /// <summary>차트 재로드 세대 — 종목/인터벌 변경으로 다시 로드할 때 이전 로드를 무효화.</summary>
    private int _loadVersion;
    /// <summary>일봉 별도 로드의 세대 — 종목 변경과 재로드 경쟁 방지.</summary>
    private int _dailyLoadVersion;
    /// <summary>이전 시세(minute) 캔들에 실제로 추가된(과거) 개수 — 틱 처리에서 인터벌에 따른 창 크기에 더한다.</summary>
    private int _prependedCount;
    /// <summary>일봉(DailyCandles)에 추가된 과거 개수.</summary>
    private int _dailyPrependedCount;
    /// <summary>더 이상 이전 분봉이 없을 때 true(거래소 보관 이력의 끝) — 이후 호출 중단.</summary>
    private bool _minuteHistoryExhausted;
    /// <summary>일봉 끝 도달 여부.</summary>
    private bool _dailyHistoryExhausted;

    /// <summary>직전 틱 누적거래량 — 캔들 봉 거래량은 틱 누적의 델타(런타임 전용).</summary>
    private decimal? _prevAccVolume;

    /// <summary>초기 종목코드 매칭 대기 중인 stock-list 조회 코드 — 목록 로드 후 한 번 매칭되면 null로 초기화.</summary>
    private string? _pendingSymbolCode;
    /// <summary>사용자가 종목을 선택하면 null — 동시 로드 경쟁(초기 selectedSymbol vs stock-list) 해소.</summary>
    private SelectedSymbolService? _pendingSelectedSymbol;
    /// <summary>DeferLoad 패널의 전역 선택 추종 구독(제자리) — 다른 종목 차트 열기를 따라간다.</summary>
    private SelectedSymbolService? _followedSelectedSymbol;

    /// <summary>캔들 로드 연속 실패 횟수 — 상한 도달 시 재시도 중단.</summary>
    private int _loadRetryCount;

    /// <summary>일봉 로드 연속 실패 횟수 — 상한 도달 시 재시도 중단.</summary>
    private int _dailyLoadRetryCount;

    /// <summary>초기 종목코드 매칭을 위한 종목 목록 재시도 횟수 — 상한 도달 시 재시도 중단.</summary>
    private int _stockListRetryCount;

    /// <summary>
    /// Chosen from the symbol's tick size in OnSymbolChanged and used for every price text; "N2"
    /// applies only before a symbol is set.
    /// </summary>
    private string _priceFormat = "N2";

    /// <summary>통합 탭용 일봉 캔들.</summary>
    public List<MockCandle> DailyCandles { get; private set; } = new();

    /// <summary>
    /// Last ticked price; null after a symbol change until the first matching tick arrives.
    /// </summary>
    public double? LastPrice { get; private set; }
    public double? PrevClose { get; private set; }

    public string TitleText => Symbol is not null ? $"{Symbol.EffectiveName} ({Symbol.StCode})" : "차트";
    public string PanelTitle => Symbol is not null ? $"{Symbol.EffectiveName} 종합차트" : "종합차트";

    public event EventHandler? CandlesChanged;
    public event EventHandler? CloneRequested;

    /// <summary>
    /// Subscribes to order events and ticks first, then picks the symbol one of three ways: follow
    /// every global selection, take the current selection or wait once for the next one, or (with
    /// an initial code) wait for the stock list match. The stock list is always requested.
    /// </summary>
    public AnalysisChartPanelViewModel(
        IQuoteSource quoteSource,
        SelectedSymbolService selectedSymbol,
        IChartCandlesSource chartSource,
        IStockListProvider stockListProvider,
        OrderEventBus orderEventBus,
        string? initialSymbolCode = null,
        string? initialInterval = null,
        string? initialChartKind = null,
        bool followGlobalSelection = false)
    {
        _chartSource = chartSource;
        _stockListProvider = stockListProvider;

        _orderEventBus = orderEventBus;
        _orderEventBus.Received += OnOrderEvent;

        _pendingSymbolCode = initialSymbolCode;
        // Unknown interval codes keep the "5" default so the Intervals lookups stay valid.
        if (initialInterval is not null && Intervals.ContainsKey(initialInterval))
            _interval = initialInterval;
        // Enum.TryParse returns false for a null string, so the Candle default stays when no kind
        // is given.
        if (System.Enum.TryParse<ChartKind>(initialChartKind, out var parsedKind))
            _chartKind = parsedKind;

        // 틱마다 다시 그리지 않도록 재그리기 요청을 묶는다.
        _redraw = new RedrawThrottler(_uiContext,
            () => CandlesChanged?.Invoke(this, EventArgs.Empty));

        // Kept so Dispose can end the tick subscription.
        _tickSubscription = quoteSource.Ticks.Subscribe(
            new ActionObserver<QuoteTick>(OnTick));

        if (followGlobalSelection)
        {
            // DeferLoad 제자리 패널 — 다른 패널의 종목 차트를 열 때 전역 선택을 따라간다.
            _followedSelectedSymbol = selectedSymbol;
            selectedSymbol.Changed += OnGlobalSymbolSelected;
            // Assigning here runs OnSymbolChanged immediately, starting both candle loads from the
            // constructor.
            if (selectedSymbol.Current is not null)
                Symbol = selectedSymbol.Current;
        }
        else if (initialSymbolCode is null)
        {
            // 초기 심볼: 이미 선택된 종목이 있으면 쓰고, 아직 없으면 다음 선택을 받는다.
            if (selectedSymbol.Current is not null)
            {
                Symbol = selectedSymbol.Current;
            }
            else
            {
                // Kept so the one-shot handler can be removed after the first selection or in
                // Dispose.
                _pendingSelectedSymbol = selectedSymbol;
                selectedSymbol.Changed += OnInitialSymbolSelected;
            }
        }

        // Not awaited; LoadStockListAsync catches its own load failures.
        _ = LoadStockListAsync();
    }

    [RelayCommand]
    private void CloneChart() => CloneRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A null selection clears only the titles; the chart keeps the previous symbol's data.
    /// </summary>
    private void OnGlobalSymbolSelected(object? sender, StockInfo? stock) => Symbol = stock;

    /// <summary>
    /// One-shot handler that detaches itself before applying, and keeps any symbol already set by
    /// the time the first selection arrives.
    /// </summary>
    private void OnInitialSymbolSelected(object? sender, StockInfo? stock)
    {
        if (_pendingSelectedSymbol is not null)
        {
            _pendingSelectedSymbol.Changed -= OnInitialSymbolSelected;
            _pendingSelectedSymbol = null;
        }

        if (Symbol is null)
            Symbol = stock;
    }

    partial void OnSymbolChanged(StockInfo? value)
    {
        if (value is null)
            return;

        // Each reset below clears the previous symbol's prices, candles, markers, paging state and
        // retry counters before the new loads start.
        _priceFormat = PriceFormatHelper.ForTickSize(value.StTickSize);
        LastPrice = null;
        PrevClose = null;
        CurrentPriceText = "-";
        ChangeText = string.Empty;
        ChangeBrush = UiBrushes.Neutral;
        PrevCloseText = OpenText = HighText = LowText = VolumeText = "-";
        _totalVolume = 0;
        Candles = new();
        DailyCandles = new();
        ExecutionMarkers.Clear();
        _prependedCount = 0;
        _dailyPrependedCount = 0;
        _minuteHistoryExhausted = false;
        _dailyHistoryExhausted = false;
        // Drops a throttled redraw still queued from the previous symbol's ticks.
        _redraw.Cancel();
        // Without this the first tick of the new symbol would be measured against the old symbol's
        // cumulative volume; null makes that first delta 0.
        _prevAccVolume = null;
        _loadRetryCount = 0;
        _dailyLoadRetryCount = 0;
        // Lets the view draw the emptied chart before the new loads finish; both loads bump their
        // versions, invalidating any still in flight for the old symbol.
        CandlesChanged?.Invoke(this, EventArgs.Empty);
        _ = ReloadCandlesAsync();
        _ = LoadDailyCandlesAsync();
    }

    /// <summary>ord 체결 수신 — UI 스레드에서 현재 종목의 체결 마커를 추가한다.</summary>
    private void OnOrderEvent(object? sender, OrderEventMessage message) =>
        _uiContext?.Post(_ => ApplyOrderEvent(message), null);

    /// <summary>
    /// Adds a marker only for a completed order whose gbn is in FillGbns and whose stock name
    /// matches the current symbol. The marker takes the local receive time rather than a time from
    /// the message, and its flag is whether BuySell equals "2". Markers are cleared only on a
    /// symbol change.
    /// </summary>
    private void ApplyOrderEvent(OrderEventMessage message)
    {
        var symbol = Symbol;
        if (symbol is null || !string.Equals(message.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
            message.Gbn is null || !FillGbns.Contains(message.Gbn) || !IsSameSymbol(symbol, message.StockName))
            return;

        ExecutionMarkers.Add(new ChartExecutionMarker(
            DateTime.Now, (double)message.CurrentPrice, message.BuySell == "2"));
        CandlesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matches by name because the order message carries a stock name, not a code; either name
    /// matches ignoring case, and a null name never matches.
    /// </summary>
    internal static bool IsSameSymbol(StockInfo symbol, string? stockName) =>
        stockName is not null &&
        (string.Equals(symbol.EffectiveName, stockName, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(symbol.StName, stockName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ends the tick subscription and detaches every event handler this instance attached.
    /// </summary>
    public void Dispose()
    {
        _tickSubscription.Dispose();
        _orderEventBus.Received -= OnOrderEvent;
        if (_pendingSelectedSymbol is not null)
        {
            _pendingSelectedSymbol.Changed -= OnInitialSymbolSelected;
            _pendingSelectedSymbol = null;
        }

        if (_followedSelectedSymbol is not null)
        {
            _followedSelectedSymbol.Changed -= OnGlobalSymbolSelected;
            _followedSelectedSymbol = null;
        }
    }

    /// <summary>
    /// Failures retry only while an initial code still waits for a match. Each retry awaits a
    /// recursive call and the retry counter is never reset, so at most 12 retries happen. After a
    /// successful load, the pending code is cleared even when no stock has that exact StCode,
    /// leaving Symbol unset.
    /// </summary>
    private async Task LoadStockListAsync()
    {
        // 목록 없이도 차트를 쓸 수 있어야 하므로 로드 실패는 던지지 않는다.
        try
        {
            AllStocks = await _stockListProvider.GetStockListAsync();
        }
        catch (Exception)
        {
            // An initial code still waiting for the list is tried again, as the candle loads are.
            if (_pendingSymbolCode is not null && _stockListRetryCount++ < MaxReloadRetries)
            {
                await Task.Delay(ReloadRetryInterval);
                await LoadStockListAsync();
            }
            return;
        }

        var code = _pendingSymbolCode;
        if (code is not null)
        {
            _pendingSymbolCode = null;
            var match = AllStocks.FirstOrDefault(s => s.StCode == code);
            if (match is not null)
                Symbol = match;
        }
    }

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // Any string is accepted; unrecognised tabs fall through to the placeholder view.
        SelectedTab = tab;

        // Loads the daily series when the unified tab opens with none loaded, for example after
        // daily retries ran out.
        if (tab == UnifiedTabLabel && DailyCandles.Count == 0)
            _ = LoadDailyCandlesAsync();
    }

    /// <summary>선택 인터벌의 캔들.</summary>
    public List<MockCandle> Candles { get; private set; } = new();

    /// <summary>현재 종목의 체결 마커.</summary>
    public List<ChartExecutionMarker> ExecutionMarkers { get; } = new();

    public bool IsAnalysisTab => SelectedTab == "분석";
    public bool IsUnifiedTab => SelectedTab == UnifiedTabLabel;
    public bool IsPlaceholderTab => !IsAnalysisTab && !IsUnifiedTab;
    public string IntervalLabel => IntervalLabels.GetValueOrDefault(Interval, Interval);
    public string? SymbolCode => Symbol?.StCode;
    public string ChartKindName => ChartKind.ToString();
    public bool IsCandleKind => ChartKind == ChartKind.Candle;
    public bool IsLineKind => ChartKind == ChartKind.Line;

    [RelayCommand]
    private void SetInterval(string interval)
    {
        // Unknown codes are ignored. A known code reloads even when it equals the current
        // interval.
        if (!Intervals.ContainsKey(interval))
            return;
        // Set before the reload starts, because ReloadCandlesAsync reads Interval when it looks up
        // span and count.
        Interval = interval;
        _ = ReloadCandlesAsync();
    }

    [RelayCommand]
    private void SetChartKind(string kind)
    {
        // Only a redraw is needed because the same candles are drawn in another style; an
        // unparseable or unchanged kind does nothing.
        if (!System.Enum.TryParse<ChartKind>(kind, out var parsed) || parsed == ChartKind)
            return;
        ChartKind = parsed;
        CandlesChanged?.Invoke(this, EventArgs.Empty);
    }


    private void ChartLoadStarted()
    {
        _activeChartLoads++;
        IsChartLoading = true;
    }

    private void ChartLoadFinished()
    {
        // Clamped at zero so an unmatched finish cannot push the counter negative and leave the
        // flag out of step.
        if (--_activeChartLoads <= 0)
        {
            _activeChartLoads = 0;
            IsChartLoading = false;
        }
    }

    /// <summary>
    /// Bumps the daily version and snapshots the symbol before awaiting. The finally block runs
    /// ChartLoadFinished even on the early return after a failure, and a result for a superseded
    /// version is discarded. A successful load resets the daily retry count and paging state.
    /// </summary>
    private async Task LoadDailyCandlesAsync()
    {
        var version = ++_dailyLoadVersion;
        var symbol = Symbol;
        ChartLoadStarted();
        try
        {
            List<MockCandle> daily;
            if (symbol is null)
            {
                daily = new();
            }
            else
            {
                try
                {
                    daily = await _chartSource.GetCandlesAsync(
                        symbol.StCode, "1D", TimeSpan.FromDays(1), DailyCandleCount);
                }
                catch (Exception)
                {
                    ScheduleDailyReloadRetry(version);
                    return;
                }
            }

            if (version != _dailyLoadVersion) return;
            _dailyLoadRetryCount = 0;

            DailyCandles = daily;
            _dailyPrependedCount = 0;
            _dailyHistoryExhausted = false;

            // No redraw is raised here while the minute candles are still empty.
            if (Candles.Count > 0)
                CandlesChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            ChartLoadFinished();
        }
    }

    /// <summary>
    /// Gives up when the failed load is already superseded or the cap is reached. The counter rises
    /// before each retry, so 12 retries run after the first failure and the 13th consecutive
    /// failure stops.
    /// </summary>
    private void ScheduleDailyReloadRetry(int version)
    {
        if (version != _dailyLoadVersion)
            return;
        if (_dailyLoadRetryCount >= MaxReloadRetries)
            return;
        _dailyLoadRetryCount++;
        _ = RetryLaterAsync(version, isDaily: true);
    }

    private void ScheduleReloadRetry(int version)
    {
        if (version != _loadVersion)
            return;
        if (_loadRetryCount >= MaxReloadRetries)
            return;
        _loadRetryCount++;
        _ = RetryLaterAsync(version, isDaily: false);
    }

    /// <summary>
    /// Rechecks the version after the delay because a symbol or interval change during the wait
    /// makes the retry stale; the retried load then takes a new version of its own.
    /// </summary>
    private async Task RetryLaterAsync(int version, bool isDaily)
    {
        await Task.Delay(ReloadRetryInterval);
        if (isDaily)
        {
            if (version == _dailyLoadVersion)
                await LoadDailyCandlesAsync();
        }
        else if (version == _loadVersion)
        {
            await ReloadCandlesAsync();
        }
    }

    /// <summary>
    /// Fetches candles sized by the interval table and then the previous close, and checks the
    /// version only after both awaits so neither applies to a newer request. On success it replaces
    /// the list and resets paging, volume and retry state.
    /// </summary>
    private async Task ReloadCandlesAsync()
    {
        var version = ++_loadVersion;
        var symbol = Symbol;
        ChartLoadStarted();
        try
        {
            List<MockCandle> candles;
            if (symbol is null)
            {
                candles = new();
            }
            else
            {
                var (span, count) = Intervals[Interval];
                try
                {
                    candles = await _chartSource.GetCandlesAsync(symbol.StCode, Interval, span, count);
                }
                catch (Exception)
                {
                    ScheduleReloadRetry(version);
                    return;
                }
            }

            var prevClose = symbol is null
                ? null
                : await PrevCloseHelper.GetAsync(_chartSource, symbol.StCode);
            if (version != _loadVersion) return;
            _loadRetryCount = 0;

            PrevClose = prevClose;
            Candles = candles;
            _prependedCount = 0;
            _minuteHistoryExhausted = false;
            // Sums every loaded candle across all the dates the load covers.
            _totalVolume = candles.Sum(c => c.Volume);
            // Makes the first tick after a reload contribute zero volume instead of a delta from
            // stale state.
            _prevAccVolume = null;
            VolumeText = $"{_totalVolume:N0}";
            PrevCloseText = prevClose?.ToString(_priceFormat) ?? "-";
            if (candles.Count > 0)
            {
                // Open, high and low come only from candles sharing the last candle's date, so the
                // list is never empty and [0] is valid. Example: 5-minute candles from yesterday
                // 14:00 to today 09:30 take the open of today's first candle.
                var todayCandles = candles.Where(c => c.Ohlc.DateTime.Date == candles[^1].Ohlc.DateTime.Date).ToList();
                OpenText = todayCandles[0].Ohlc.Open.ToString(_priceFormat);
                HighText = todayCandles.Max(c => c.Ohlc.High).ToString(_priceFormat);
                LowText = todayCandles.Min(c => c.Ohlc.Low).ToString(_priceFormat);
            }
            CandlesChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            ChartLoadFinished();
        }
    }

    private void OnTick(QuoteTick tick) =>
        _uiContext?.Post(_ => ApplyTick(tick), null);

    /// <summary>현재 첫 캔들 이전의 캔들을 인터벌 개수만큼 더 불러와 앞에 붙인다.</summary>
    public async Task LoadOlderCandlesAsync()
    {
        var symbol = Symbol;
        if (symbol is null || Candles.Count == 0 || _minuteHistoryExhausted) return;
        var version = _loadVersion;
        var (span, count) = Intervals[Interval];
        var requestedBefore = Candles[0].Ohlc.DateTime;
        List<MockCandle> older;
        try
        {
            var beforeJc = new DateTimeOffset(Candles[0].Ohlc.DateTime, KstOffset).AddSeconds(-1);
            older = await _chartSource.GetCandlesBeforeAsync(symbol.StCode, Interval, span, count, beforeJc);
        }
        catch (Exception)
        {
            return; // 실패는 조용히 무시
        }
        if (version != _loadVersion) return; // 로드 도중 종목/인터벌 변경됨
        // Read again after the await because another paging call may have prepended candles
        // meanwhile.
        var firstTime = Candles[0].Ohlc.DateTime;
        // Only candles strictly older than the current first one are kept, so an overlapping or
        // repeated response cannot duplicate candles. Only a response with nothing older than the
        // candle it was asked from marks history as exhausted and stops further calls until the
        // next reload; an overlapping load that an earlier one already covered does not.
        var fresh = older.Where(c => c.Ohlc.DateTime < firstTime).ToList();
        if (fresh.Count == 0)
        {
            if (!older.Any(c => c.Ohlc.DateTime < requestedBefore))
                _minuteHistoryExhausted = true; // 이력의 끝
            return;
        }
        Candles.InsertRange(0, fresh);
        // Adds to the count passed to CandleTickUpdater; on 5-minute candles, after prepending 240
        // the count sent is 240 + 240 = 480.
        _prependedCount += fresh.Count;
        CandlesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>이전 일봉을 추가 로드한다.</summary>
    public async Task LoadOlderDailyCandlesAsync()
    {
        // Same paging steps as the minute series, but with the fixed daily code and size, the
        // daily version and its own prepended count and exhausted flag.
        var symbol = Symbol;
        if (symbol is null || DailyCandles.Count == 0 || _dailyHistoryExhausted) return;
        var version = _dailyLoadVersion;
        var requestedBefore = DailyCandles[0].Ohlc.DateTime;
        List<MockCandle> older;
        try
        {
            var beforeJc = new DateTimeOffset(DailyCandles[0].Ohlc.DateTime, KstOffset).AddSeconds(-1);
            older = await _chartSource.GetCandlesBeforeAsync(symbol.StCode, "1D", TimeSpan.FromDays(1), DailyCandleCount, beforeJc);
        }
        catch (Exception)
        {
            return;
        }
        if (version != _dailyLoadVersion) return;
        var firstTime = DailyCandles[0].Ohlc.DateTime;
        var fresh = older.Where(c => c.Ohlc.DateTime < firstTime).ToList();
        if (fresh.Count == 0)
        {
            if (!older.Any(c => c.Ohlc.DateTime < requestedBefore))
                _dailyHistoryExhausted = true;
            return;
        }
        DailyCandles.InsertRange(0, fresh);
        _dailyPrependedCount += fresh.Count;
        CandlesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ignores ticks for other codes, ticks without a current price, and ticks arriving before any
    /// candles load. The precision check gets 1 / StTickSize, for example 2 for a tick size of 0.5,
    /// or 0 when the tick size is not positive.
    /// </summary>
    private void ApplyTick(QuoteTick tick)
    {
        if (Symbol is null || tick.TrKey != Symbol.StCode || tick.Price?.CurrentPrice is not { } price ||
            Candles.Count == 0 || PriceSanity.HasAnomalousPrecision(price, Symbol.StTickSize <= 0 ? 0 : 1m / Symbol.StTickSize))
            return;

        var now = DateTime.Now; // 봉 경계는 KST 로컬 — Candles 의 Ohlc.DateTime(KST 벽시계)와 동일 좌표계

        // 캔들 업데이트/생성은 모델에 맡긴다 — 거래량 델타는 직전 틱 상태가 필요해 틱 경로에 남는다.
        var (span, count) = Intervals[Interval];
        // Consumed once and applied to both series, because a second call would compare against
        // the just-updated baseline and return 0.
        var volDelta = ConsumeVolumeDelta(tick.Price);
        CandleTickUpdater.Apply(Candles, now, span, count + _prependedCount, (double)price, volDelta);
        // The daily series is updated only after it has loaded.
        if (DailyCandles.Count > 0)
            CandleTickUpdater.Apply(DailyCandles, now, TimeSpan.FromDays(1), DailyCandleCount + _dailyPrependedCount, (double)price, volDelta);

        CurrentPriceText = price.ToString(_priceFormat);
        LastPrice = (double)price;
        _totalVolume += volDelta;
        VolumeText = $"{_totalVolume:N0}";

        // Overrides the loaded previous close with CurPrice − YDiffPrice, for example 10,500 − 300
        // = 10,200.
        if (tick.Price.CurPrice is { } cp && tick.Price.YDiffPrice is { } diff)
        {
            var prev = cp - diff;
            PrevClose = (double)prev;
            PrevCloseText = prev.ToString(_priceFormat);
        }
        if (tick.Price.Open is { } open)
            OpenText = open.ToString(_priceFormat);
        if (tick.Price.High is { } high)
            HighText = high.ToString(_priceFormat);
        if (tick.Price.Low is { } low)
            LowText = low.ToString(_priceFormat);

        // A zero previous close is skipped to avoid dividing by zero. Example: price 10,500
        // against 10,200 gives delta 300 and 2.94%, shown as "+300.00 (+2.94%)" under N2. A zero
        // delta counts as up.
        if (PrevClose is { } pc && pc != 0)
        {
            var delta = (double)price - pc;
            var pct = delta / pc * 100;
            var sign = delta >= 0 ? "+" : "-";
            ChangeText = $"{CurrentPriceText} {sign}{Math.Abs(delta).ToString(_priceFormat)} ({sign}{Math.Abs(pct):N2}%)";
            ChangeBrush = delta >= 0 ? UiBrushes.Up : UiBrushes.Down;
        }

        // Batches the redraw instead of raising CandlesChanged for every tick.
        _redraw.Request();
    }

    /// <summary>직전 틱과의 누적거래량 차이(증분) — 첫 틱/리셋(누적이 작아짐)은 0.</summary>
    private double ConsumeVolumeDelta(PriceTickBody body)
    {
        // A tick without AccVolume yields 0 and leaves the baseline unchanged. Example: baseline
        // 1,000 and acc 1,250 gives 250; a later acc of 900 gives 0 and makes 900 the new
        // baseline.
        if (body.AccVolume is not { } acc)
            return 0;

        var prev = _prevAccVolume;
        _prevAccVolume = acc;
        return prev is { } p && acc >= p ? (double)(acc - p) : 0;
    }
}
