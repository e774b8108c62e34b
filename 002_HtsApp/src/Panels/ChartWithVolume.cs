/*
 * A WPF control that draws a candle or line price chart through ScottPlot, with optional volume,
 * RSI and MACD panes stacked below it, and keeps every pane on one shared x range of candle
 * indices. Draw stores the candle list and rebuilds every plottable, then ApplyViewRange sets the
 * axis limits from _viewEndIndex and _visibleCount; while dragging, only ApplyViewRange runs. The
 * mouse wheel, a drag and the probe methods change those two fields, and EnsureHistoryAsync asks
 * the host through LoadMoreHistoryAsync for older candles when the view nears the first one. The
 * crosshair, cursor price tag and OHLCV text are WPF overlay elements, placed by turning plot
 * coordinates into device-independent units. Price alerts are dashed horizontal lines, checked for
 * crossings whenever Draw gets a new last price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Hts.App.Mock;
using Hts.App.Styles;
using ScottPlot.WPF;

namespace Hts.App.Panels;

public partial class ChartWithVolume : UserControl
{
    /// <summary>
    /// Background of a toggle chip while its pane or overlay is on; an off chip is set to
    /// Transparent.
    /// </summary>
    private static readonly Brush ChipActiveBrush = new SolidColorBrush(Color.FromRgb(31, 43, 71));
    /// <summary>
    /// Rising bars use UpColor and falling bars use DownColor, for both candles and volume bars.
    /// </summary>
    private static readonly ScottPlot.Color UpColor = ScottPlot.Color.FromHex("#DC3A3A");
    private static readonly ScottPlot.Color DownColor = ScottPlot.Color.FromHex("#1B5BD7");

    /// <summary>
    /// Draw sets this from the last price, or to an empty string when there is none.
    /// </summary>
    public static readonly DependencyProperty PriceTextProperty =
        DependencyProperty.Register(nameof(PriceText), typeof(string), typeof(ChartWithVolume));

    public static readonly DependencyProperty PriceTagBrushProperty =
        DependencyProperty.Register(nameof(PriceTagBrush), typeof(Brush), typeof(ChartWithVolume));

    public static readonly DependencyProperty ChangeTextProperty =
        DependencyProperty.Register(nameof(ChangeText), typeof(string), typeof(ChartWithVolume));

    public static readonly DependencyProperty ChangeBrushProperty =
        DependencyProperty.Register(nameof(ChangeBrush), typeof(Brush), typeof(ChartWithVolume));

    public static readonly DependencyProperty ShowLegendsProperty =
        DependencyProperty.Register(nameof(ShowLegends), typeof(bool), typeof(ChartWithVolume), new PropertyMetadata(true));

    /// <summary>
    /// The list last passed to Draw; Draw compares a new list to it by reference to tell an
    /// in-place window trim from a new series.
    /// </summary>
    private IReadOnlyList<MockCandle> _candles = Array.Empty<MockCandle>();
    /// <summary>
    /// The last arguments given to Draw, kept so toggles, pans and zooms can redraw with the same
    /// inputs.
    /// </summary>
    private double? _lastPrice;
    private double? _prevClose;
    private ChartKind _kind;

    /// <summary>
    /// Null means every candle is visible. Otherwise this is the number of bars shown, ending at
    /// _viewEndIndex.
    /// </summary>
    private int? _visibleCount;
    /// <summary>
    /// Exclusive end index of the view; null means the view follows the newest candle.
    /// </summary>
    private int? _viewEndIndex;
    /// <summary>
    /// First candle time and span from the previous Draw, which UpdateViewAnchor uses to spot
    /// prepended history or an interval change.
    /// </summary>
    private DateTime? _firstCandleTime;
    private TimeSpan _firstCandleSpan;
    /// <summary>
    /// Time of the last visible candle while the view is panned away from the newest one; null
    /// while following the latest.
    /// </summary>
    private DateTime? _viewEndTime;
    /// <summary>
    /// Set when a history load adds no candles, so later pans stop asking; UpdateViewAnchor clears
    /// it when the series changes.
    /// </summary>
    private bool _historyExhausted;
    private bool _isLoadingHistory;

    private bool _isPanning;
    private WpfPlot? _panPlot;
    /// <summary>
    /// Mouse x at drag start, the pixel width of one bar measured then, and the view end then; each
    /// pan step is computed from these, not from the previous step.
    /// </summary>
    private double _panStartX;
    private double _panPixelsPerBar;
    private int _panStartViewEnd;

    private bool _showVolume = true;
    private bool _showBollinger;
    private bool _showRsi;
    private bool _showMacd;
    /// <summary>
    /// Half-height of the MACD pane before its 10% padding, taken from the whole list by Draw; 1
    /// until MACD has been drawn.
    /// </summary>
    private double _macdYRange = 1;

    private readonly List<AlertLine> _alerts = new();
    /// <summary>
    /// Hides the alert banner after four seconds; ShowAlertBanner restarts it for each new alert.
    /// </summary>
    private readonly DispatcherTimer _alertBannerTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// The last price seen by the previous CheckPriceAlerts call, the starting side for crossing
    /// checks.
    /// </summary>
    private double? _prevLastPrice;
    /// <summary>
    /// Price under the cursor on the price pane, used by the add-alert button; leaving the plot
    /// does not clear it.
    /// </summary>
    private double? _lastCursorPrice;

    /// <summary>
    /// Four moving average slots; slot i matches the Ma(i+1) check box, period box and legend.
    /// </summary>
    private readonly bool[] _maEnabled = { true, true, true, true };
    private readonly int[] _maPeriods = { 5, 20, 60, 120 };

    /// <summary>
    /// SetExecutions only stores these; the markers show up on the next Draw.
    /// </summary>
    private IReadOnlyList<ChartExecutionMarker> _executions = Array.Empty<ChartExecutionMarker>();

    public ChartWithVolume()
    {
        InitializeComponent();

        // ScottPlot's own pan and zoom are turned off so the handlers below keep all panes on one
        // x range.
        WpfPlot[] plots = { PricePlot, VolumePlot, RsiPlot, MacdPlot };
        foreach (var plot in plots)
            plot.UserInputProcessor.IsEnabled = false;

        // The price pane has its own handler because only there does the y position mean a price.
        PricePlot.MouseMove += OnPriceMouseMove;
        VolumePlot.MouseMove += OnVolumeMouseMove;
        RsiPlot.MouseMove += OnRsiMouseMove;
        MacdPlot.MouseMove += OnMacdMouseMove;

        foreach (var plot in plots)
        {
            plot.MouseLeave += OnPlotMouseLeave;
            plot.MouseLeftButtonDown += OnPlotMouseLeftButtonDown;
            plot.MouseLeftButtonUp += OnPlotMouseLeftButtonUp;
            plot.MouseWheel += OnPlotMouseWheel;
        }

        // _showVolume starts true, so its chip starts active.
        VolumeToggle.Background = ChipActiveBrush;

        // The banner hides once and the timer stops, so it does not tick again until
        // ShowAlertBanner restarts it.
        _alertBannerTimer.Tick += (_, _) =>
        {
            AlertBanner.Visibility = Visibility.Collapsed;
            _alertBannerTimer.Stop();
        };
    }

    /// <summary>
    /// EnsureHistoryAsync judges exhaustion by whether _candles grew while this was awaited, so the
    /// callback has to call Draw with the longer list before its task completes.
    /// </summary>
    public Func<Task>? LoadMoreHistoryAsync { get; set; }

    public string PriceText
    {
        get => (string)GetValue(PriceTextProperty);
        set => SetValue(PriceTextProperty, value);
    }

    public Brush PriceTagBrush
    {
        get => (Brush)GetValue(PriceTagBrushProperty);
        set => SetValue(PriceTagBrushProperty, value);
    }

    public string ChangeText
    {
        get => (string)GetValue(ChangeTextProperty);
        set => SetValue(ChangeTextProperty, value);
    }

    public Brush ChangeBrush
    {
        get => (Brush)GetValue(ChangeBrushProperty);
        set => SetValue(ChangeBrushProperty, value);
    }

    public bool ShowLegends
    {
        get => (bool)GetValue(ShowLegendsProperty);
        set => SetValue(ShowLegendsProperty, value);
    }

    public void SetExecutions(IReadOnlyList<ChartExecutionMarker> executions)
    {
        _executions = executions;
    }

    /// <summary>
    /// Clamps the index into the list and puts the crosshair on that candle's close, as a mouse
    /// move there would.
    /// </summary>
    public void ShowCrosshairForProbe(int candleIndex)
    {
        if (_candles.Count == 0)
            return;

        candleIndex = Math.Clamp(candleIndex, 0, _candles.Count - 1);
        var candle = _candles[candleIndex];
        var pixel = PricePlot.Plot.GetPixel(new ScottPlot.Coordinates(candleIndex, candle.Ohlc.Close));
        // ScottPlot pixels are physical, so dividing by DisplayScale gives the WPF position the
        // overlay lines use.
        float y = pixel.Y / PricePlot.DisplayScale;

        UpdateCrosshair(candleIndex, y, true);
        UpdateOhlcvText(candle);
        UpdateCursorDiff(candle.Ohlc.Close, new Point(pixel.X / PricePlot.DisplayScale, y));
    }

    /// <summary>
    /// Unlike the wheel, this sets the count without clamping; null shows all candles.
    /// </summary>
    public void ZoomForProbe(int? visibleCount)
    {
        _visibleCount = visibleCount;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    /// <summary>
    /// Positive deltas move toward newer bars. With 100 candles and no end set, -10 gives an end of
    /// 90; +20 from there reaches 110, which is past the list, so the view follows the latest
    /// again. The end never drops below 1.
    /// </summary>
    public void PanForProbe(int deltaBars)
    {
        if (_candles.Count == 0)
            return;

        int newEnd = (_viewEndIndex ?? _candles.Count) + deltaBars;
        _viewEndIndex = newEnd < _candles.Count ? Math.Max(1, newEnd) : null;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    public void HideCrosshair()
    {
        CrossV.Visibility = Visibility.Collapsed;
        CrossH.Visibility = Visibility.Collapsed;
        CrossVolV.Visibility = Visibility.Collapsed;
        CrossRsiV.Visibility = Visibility.Collapsed;
        CrossMacdV.Visibility = Visibility.Collapsed;
        OhlcvText.Visibility = Visibility.Collapsed;
        HideCursorDiff();
    }

    /// <summary>
    /// WPF positions are device-independent, so they are scaled up to physical pixels before
    /// ScottPlot reads them; at scale 1.5, x 100 becomes pixel 150.
    /// </summary>
    private static ScottPlot.Coordinates ToCoordinates(WpfPlot plot, Point pos)
    {
        float scale = plot.DisplayScale;
        return plot.Plot.GetCoordinates(new ScottPlot.Pixel((float)(pos.X * scale), (float)(pos.Y * scale)));
    }

    private void OnPriceMouseMove(object sender, MouseEventArgs e)
    {
        if (_candles.Count == 0)
            return;

        // During a drag the mouse is captured by the plot that started it, so the position is read
        // relative to that plot.
        if (_isPanning)
        {
            PanByMousePosition(e.GetPosition(_panPlot));
            return;
        }

        Point pos = e.GetPosition(PricePlot);
        var coordinates = ToCoordinates(PricePlot, pos);
        _lastCursorPrice = coordinates.Y;

        // X coordinates are candle indices, so rounding picks the nearest candle.
        int index = FindNearestCandleIndex(coordinates.X);
        UpdateCrosshair(index, pos.Y, true);
        UpdateOhlcvText(_candles[index]);
        UpdateCursorDiff(coordinates.Y, pos);
    }

    private void OnVolumeMouseMove(object sender, MouseEventArgs e) => OnIndicatorMouseMove(VolumePlot, e);

    private void OnRsiMouseMove(object sender, MouseEventArgs e) => OnIndicatorMouseMove(RsiPlot, e);

    private void OnMacdMouseMove(object sender, MouseEventArgs e) => OnIndicatorMouseMove(MacdPlot, e);

    /// <summary>
    /// Indicator panes get only vertical lines. Their y is not a price, so the cursor difference is
    /// hidden.
    /// </summary>
    private void OnIndicatorMouseMove(WpfPlot plot, MouseEventArgs e)
    {
        if (_candles.Count == 0)
            return;

        if (_isPanning)
        {
            PanByMousePosition(e.GetPosition(_panPlot));
            return;
        }

        var coordinates = ToCoordinates(plot, e.GetPosition(plot));
        int index = FindNearestCandleIndex(coordinates.X);
        UpdateCrosshair(index, 0, false);
        UpdateOhlcvText(_candles[index]);
        HideCursorDiff();
    }

    private void OnPlotMouseLeave(object sender, MouseEventArgs e)
    {
        HideCrosshair();
    }

    /// <summary>
    /// For example, x 3.4 gives 3, 3.6 gives 4 and -2 gives 0; the list must not be empty, which
    /// every caller checks first.
    /// </summary>
    private int FindNearestCandleIndex(double x)
    {
        return Math.Clamp((int)Math.Round(x), 0, _candles.Count - 1);
    }

    /// <summary>
    /// The price pane's vertical line is always placed; each lower pane's line shows only while
    /// that pane is on.
    /// </summary>
    private void UpdateCrosshair(int candleIndex, double yWpf, bool showHorizontal)
    {
        PlaceVerticalLine(CrossV, PricePlot, candleIndex, true);

        if (showHorizontal)
        {
            CrossH.X1 = 0;
            CrossH.X2 = PricePlot.ActualWidth;
            CrossH.Y1 = CrossH.Y2 = yWpf;
            CrossH.Visibility = Visibility.Visible;
        }
        else
        {
            CrossH.Visibility = Visibility.Collapsed;
        }

        PlaceVerticalLine(CrossVolV, VolumePlot, candleIndex, _showVolume);
        PlaceVerticalLine(CrossRsiV, RsiPlot, candleIndex, _showRsi);
        PlaceVerticalLine(CrossMacdV, MacdPlot, candleIndex, _showMacd);
    }

    private static void PlaceVerticalLine(Line line, WpfPlot plot, int candleIndex, bool visible)
    {
        if (!visible)
        {
            line.Visibility = Visibility.Collapsed;
            return;
        }

        // Each pane converts the index through its own axes, so the line lands on the bar even if
        // panes differ in width.
        double x = plot.Plot.GetPixel(new ScottPlot.Coordinates(candleIndex, 0)).X / plot.DisplayScale;
        line.X1 = line.X2 = x;
        line.Y1 = 0;
        line.Y2 = plot.ActualHeight;
        line.Visibility = Visibility.Visible;
    }

    private void UpdateOhlcvText(MockCandle candle)
    {
        var ohlc = candle.Ohlc;
        // Intraday bars show the time of day; daily and longer bars show only the date.
        string timeFormat = ohlc.TimeSpan < TimeSpan.FromDays(1) ? "MM/dd HH:mm" : "MM/dd";

        OhlcvText.Text = $"{ohlc.DateTime.ToString(timeFormat)}  시 {ohlc.Open:#,##0.##}  고 {ohlc.High:#,##0.##}  "
                         + $"저 {ohlc.Low:#,##0.##}  종 {ohlc.Close:#,##0.##}  거래량 {candle.Volume:N0}";
        OhlcvText.Foreground = ohlc.Close >= ohlc.Open ? UiBrushes.Up : UiBrushes.Down;
        OhlcvText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Without a last price, or with one of zero, the percentage cannot be taken, so both overlays
    /// are hidden. With cursor 10,500 and last 10,000 the label reads +500 (+5.00%).
    /// </summary>
    private void UpdateCursorDiff(double cursorPrice, Point pos)
    {
        if (_lastPrice is not double lastPrice || lastPrice == 0)
        {
            HideCursorDiff();
            return;
        }

        double diff = cursorPrice - lastPrice;
        double percent = diff / lastPrice * 100;
        string sign = diff >= 0 ? "+" : "-";
        Brush brush = diff >= 0 ? UiBrushes.Up : UiBrushes.Down;

        CursorPriceTagText.Text = $"{cursorPrice:#,##0.##}";
        CursorPriceTag.Background = brush;
        CursorDiffLabelText.Text = $"{sign}{Math.Abs(diff):#,##0.##} ({sign}{Math.Abs(percent):N2}%)";
        CursorDiffLabel.Background = brush;

        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);

        CursorDiffLabel.Measure(unbounded);
        Size labelSize = CursorDiffLabel.DesiredSize;
        // The label sits 12 units right of the cursor and moves to its left when it would run past
        // the pane's right edge; it sits 8 units above the cursor but never above the top.
        double left = pos.X + 12;
        if (left + labelSize.Width > PricePlot.ActualWidth)
            left = pos.X - 12 - labelSize.Width;
        double top = Math.Max(0, pos.Y - labelSize.Height - 8);
        Canvas.SetLeft(CursorDiffLabel, left);
        Canvas.SetTop(CursorDiffLabel, top);
        CursorDiffLabel.Visibility = Visibility.Visible;

        // The cursor tag is centred on the cursor and kept inside the pane.
        CursorPriceTag.Measure(unbounded);
        double tagHeight = CursorPriceTag.DesiredSize.Height;
        double maxTop = Math.Max(0, PricePlot.ActualHeight - tagHeight);
        double tagTop = Math.Clamp(pos.Y - tagHeight / 2, 0, maxTop);

        // When it would overlap the last-price tag, it moves just above that tag, or below it when
        // there is no room above. With the price tag at top 5 and a 20-high cursor tag, above is
        // -17, so it goes below instead, bounded by maxTop.
        if (PriceTag.Visibility == Visibility.Visible)
        {
            double priceTagTop = Canvas.GetTop(PriceTag);
            if (tagTop < priceTagTop + PriceTag.ActualHeight && tagTop + tagHeight > priceTagTop)
            {
                double above = priceTagTop - tagHeight - 2;
                tagTop = above >= 0 ? above : Math.Min(priceTagTop + PriceTag.ActualHeight + 2, maxTop);
            }
        }

        Canvas.SetTop(CursorPriceTag, tagTop);
        CursorPriceTag.Visibility = Visibility.Visible;
    }

    private void HideCursorDiff()
    {
        CursorPriceTag.Visibility = Visibility.Collapsed;
        CursorDiffLabel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Collapsing the row height to zero lets the other panes take the space; the redraw is needed
    /// because the lowest pane, which carries the time labels, may change.
    /// </summary>
    private void OnVolumeToggleClick(object sender, RoutedEventArgs e)
    {
        _showVolume = !_showVolume;
        VolumeToggle.Background = _showVolume ? ChipActiveBrush : Brushes.Transparent;
        VolumeLegendRow.Height = _showVolume ? GridLength.Auto : new GridLength(0);
        VolumePlotRow.Height = _showVolume ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        VolumePlotRow.MinHeight = _showVolume ? 70 : 0;
        VolumePlot.Visibility = _showVolume ? Visibility.Visible : Visibility.Collapsed;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    private void OnBollingerToggleClick(object sender, RoutedEventArgs e)
    {
        _showBollinger = !_showBollinger;
        BollingerToggle.Background = _showBollinger ? ChipActiveBrush : Brushes.Transparent;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    private void OnRsiToggleClick(object sender, RoutedEventArgs e)
    {
        _showRsi = !_showRsi;
        RsiToggle.Background = _showRsi ? ChipActiveBrush : Brushes.Transparent;
        RsiLegend.Visibility = _showRsi ? Visibility.Visible : Visibility.Collapsed;
        RsiPlot.Visibility = _showRsi ? Visibility.Visible : Visibility.Collapsed;
        RsiPlotRow.Height = _showRsi ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        RsiPlotRow.MinHeight = _showRsi ? 50 : 0;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    private void OnMacdToggleClick(object sender, RoutedEventArgs e)
    {
        _showMacd = !_showMacd;
        MacdToggle.Background = _showMacd ? ChipActiveBrush : Brushes.Transparent;
        MacdLegend.Visibility = _showMacd ? Visibility.Visible : Visibility.Collapsed;
        MacdPlot.Visibility = _showMacd ? Visibility.Visible : Visibility.Collapsed;
        MacdPlotRow.Height = _showMacd ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        MacdPlotRow.MinHeight = _showMacd ? 50 : 0;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    private void OnMaSettingsToggleClick(object sender, RoutedEventArgs e)
    {
        MaSettingsPopup.IsOpen = !MaSettingsPopup.IsOpen;
    }

    private void OnMaSettingsApply(object sender, RoutedEventArgs e)
    {
        ApplyMaSlot(0, Ma1Check, Ma1Period);
        ApplyMaSlot(1, Ma2Check, Ma2Period);
        ApplyMaSlot(2, Ma3Check, Ma3Period);
        ApplyMaSlot(3, Ma4Check, Ma4Period);
        UpdateMaLegend();
        MaSettingsPopup.IsOpen = false;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    /// <summary>
    /// Periods from 2 to 500 are accepted. Any other text, such as 1 or a word, is replaced by the
    /// slot's current period, and the check box still applies.
    /// </summary>
    private void ApplyMaSlot(int slot, CheckBox check, TextBox periodBox)
    {
        _maEnabled[slot] = check.IsChecked == true;

        if (int.TryParse(periodBox.Text, out int period) && period >= 2 && period <= 500)
            _maPeriods[slot] = period;
        else
            periodBox.Text = _maPeriods[slot].ToString();
    }

    /// <summary>
    /// Legends show each slot's period and hide when the slot is off.
    /// </summary>
    private void UpdateMaLegend()
    {
        TextBlock[] legends = { MaLegend1, MaLegend2, MaLegend3, MaLegend4 };
        for (int i = 0; i < legends.Length; i++)
        {
            legends[i].Text = _maPeriods[i].ToString();
            legends[i].Visibility = _maEnabled[i] ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Nothing happens before the cursor has been over the price pane; a price within 1e-9 of an
    /// existing alert is not added again.
    /// </summary>
    private void OnAddPriceAlertClick(object sender, RoutedEventArgs e)
    {
        if (_lastCursorPrice is not double price)
            return;
        if (_alerts.Any(alert => Math.Abs(alert.Price - price) < 1e-9))
            return;

        _alerts.Add(new AlertLine(price));
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    private void OnClearPriceAlertsClick(object sender, RoutedEventArgs e)
    {
        if (_alerts.Count == 0)
            return;

        _alerts.Clear();
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    /// <summary>
    /// An alert fires when the price moves from one side of it to the alert price or past it. For
    /// an alert at 100, 99 then 100 fires, but 100 then 101 does not, since the start was not
    /// strictly on one side. A fired alert stays fired. A null last price is stored, so the next
    /// check is skipped.
    /// </summary>
    private void CheckPriceAlerts(double? lastPrice)
    {
        if (lastPrice is double current && _prevLastPrice is double previous && previous != current)
        {
            foreach (var alert in _alerts)
            {
                if (alert.Triggered)
                    continue;

                bool crossedUp = previous < alert.Price && current >= alert.Price;
                bool crossedDown = previous > alert.Price && current <= alert.Price;
                if (crossedUp || crossedDown)
                {
                    alert.Triggered = true;
                    System.Media.SystemSounds.Exclamation.Play();
                    ShowAlertBanner($"가격 알림 도달: {alert.Price:#,##0.##} (현재가 {current:#,##0.##})");
                }
            }
        }

        _prevLastPrice = lastPrice;
    }

    /// <summary>
    /// The timer is stopped and started again so a new alert gets its full four seconds.
    /// </summary>
    private void ShowAlertBanner(string text)
    {
        AlertBannerText.Text = text;
        AlertBanner.Visibility = Visibility.Visible;
        _alertBannerTimer.Stop();
        _alertBannerTimer.Start();
    }

    /// <summary>
    /// Clearing the end index makes the view follow the newest candle again.
    /// </summary>
    private void OnGoLatestClick(object sender, RoutedEventArgs e)
    {
        _viewEndIndex = null;
        Draw(_candles, _lastPrice, _prevClose, _kind);
    }

    /// <summary>
    /// Zooms around the candle under the cursor, keeping it at the same share of the visible width.
    /// With 200 candles, 100 visible and the cursor at 150, the ratio is 0.5. Scrolling up gives 80
    /// bars and an end of round(150 + 40) = 190, so 110 to 190 is shown with 150 still centred.
    /// </summary>
    private void OnPlotMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_candles.Count == 0)
            return;

        var plot = (WpfPlot)sender;
        Point pos = e.GetPosition(plot);
        double anchorX = plot.Plot.GetCoordinates(new ScottPlot.Pixel((float)(pos.X * plot.DisplayScale), 0f)).X;

        int viewEnd = _viewEndIndex ?? _candles.Count;
        int viewStart = _visibleCount is int visible ? Math.Max(0, viewEnd - visible) : 0;
        double anchorRatio = (viewEnd - anchorX) / Math.Max(viewEnd - viewStart, 1);

        int newCount = (int)Math.Round((_visibleCount ?? _candles.Count) * (e.Delta > 0 ? 0.8 : 1.25));
        // At least 10 bars stay visible, or all of them when there are fewer; a count that reaches
        // the whole list becomes null.
        newCount = Math.Clamp(newCount, Math.Min(10, _candles.Count), _candles.Count);
        _visibleCount = newCount < _candles.Count ? newCount : null;

        int count = _visibleCount ?? _candles.Count;
        int newEnd = (int)Math.Round(anchorX + anchorRatio * count);
        _viewEndIndex = newEnd < _candles.Count ? Math.Clamp(newEnd, 1, _candles.Count) : null;

        Draw(_candles, _lastPrice, _prevClose, _kind);
        _ = EnsureHistoryAsync();
        e.Handled = true;
    }

    /// <summary>
    /// The mouse is captured so moves outside the plot still reach the pan. The crosshair is hidden
    /// for the drag.
    /// </summary>
    private void OnPlotMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_candles.Count == 0)
            return;

        var plot = (WpfPlot)sender;
        _isPanning = true;
        _panPlot = plot;
        _panStartX = e.GetPosition(plot).X;
        _panStartViewEnd = _viewEndIndex ?? _candles.Count;

        float barWidth = plot.Plot.GetPixel(new ScottPlot.Coordinates(1, 0)).X
                         - plot.Plot.GetPixel(new ScottPlot.Coordinates(0, 0)).X;
        // One bar's width in WPF units is the pixel distance from index 0 to 1; the small floor
        // keeps the later division from being by zero.
        _panPixelsPerBar = Math.Max(barWidth / plot.DisplayScale, 1e-6);

        plot.CaptureMouse();
        plot.Cursor = Cursors.ScrollWE;
        HideCrosshair();
        e.Handled = true;
    }

    /// <summary>
    /// Ending a drag does a full redraw, since a drag only moved axis limits.
    /// </summary>
    private void OnPlotMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning)
            return;

        _isPanning = false;
        if (_panPlot != null)
        {
            _panPlot.ReleaseMouseCapture();
            _panPlot.Cursor = Cursors.Arrow;
        }
        _panPlot = null;

        Draw(_candles, _lastPrice, _prevClose, _kind);
        _ = EnsureHistoryAsync();
        e.Handled = true;
    }

    /// <summary>
    /// Dragging right shows older bars. At 8 units per bar, dragging 80 units right from an end of
    /// 200 moves the end to 190. Only axis limits change here, not the plottables.
    /// </summary>
    private void PanByMousePosition(Point pos)
    {
        double barsMoved = (pos.X - _panStartX) / _panPixelsPerBar;
        int newEnd = _panStartViewEnd - (int)Math.Round(barsMoved);
        _viewEndIndex = newEnd < _candles.Count ? Math.Max(1, newEnd) : null;
        ApplyViewRange();
        _ = EnsureHistoryAsync();
    }

    /// <summary>
    /// Loads older candles only when the view starts within 20 bars of the first candle, and only
    /// one load at a time. An exception from the callback is not rethrown and does not mark history
    /// as exhausted.
    /// </summary>
    private async Task EnsureHistoryAsync()
    {
        if (LoadMoreHistoryAsync == null || _isLoadingHistory || _historyExhausted || _candles.Count == 0)
            return;

        int viewEnd = _viewEndIndex ?? _candles.Count;
        int viewStart = _visibleCount is int visible ? Math.Max(0, viewEnd - visible) : 0;
        if (viewStart > 20)
            return;

        _isLoadingHistory = true;
        int countBefore = _candles.Count;
        try
        {
            await LoadMoreHistoryAsync();
            if (_candles.Count <= countBefore)
                _historyExhausted = true;
        }
        catch
        {
        }
        finally
        {
            _isLoadingHistory = false;
        }
    }

    /// <summary>
    /// 캔들로 가격·거래량·보조지표 창을 다시 그린다. 빈 목록이면 축만 초기화한다.
    /// </summary>
    public void Draw(IReadOnlyList<MockCandle> candles, double? last, double? prevClose, ChartKind kind)
    {
        // The anchor compares the new list with the previous one, so it runs before the list is
        // stored.
        if (candles.Count > 0)
        {
            // A full window drops its oldest bars from this same list when a tick opens a new bar.
            // That is the same series, so a panned view keeps its end time and the price alerts stay.
            if (ReferenceEquals(candles, _candles) && candles[0].Ohlc.DateTime > _firstCandleTime)
            {
                // The new first time is stored before UpdateViewAnchor runs, so that method sees
                // no change and neither resets the view nor clears the alerts.
                _firstCandleTime = candles[0].Ohlc.DateTime;
                if (_viewEndTime is DateTime viewEndTime)
                {
                    // Finds where the stored end time now sits in the trimmed list; if that candle
                    // was dropped the search gives -1, the end becomes 0, and the view follows the
                    // latest again.
                    int end = FindCandleIndexByTime(candles, viewEndTime) + 1;
                    _viewEndIndex = end > 0 ? end : null;
                }
            }
            UpdateViewAnchor(candles);
        }

        _candles = candles;
        _lastPrice = last;
        _prevClose = prevClose;
        _kind = kind;
        // Alerts are checked against the new last price before anything is drawn, using the price
        // from the previous call as the starting side.
        CheckPriceAlerts(last);

        PriceText = last is double shown ? shown.ToString("#,##0.##") : string.Empty;
        if (last is double price && prevClose is double prev && prev != 0)
        {
            double diff = price - prev;
            string sign = diff >= 0 ? "+" : "-";
            // For example, 10,200 against a previous close of 10,000 shows +200 (+2.00%); the same
            // brush colours the change text and the price tag.
            ChangeText = $"{sign}{Math.Abs(diff):#,##0.##} ({sign}{Math.Abs(diff / prev * 100):N2}%)";
            ChangeBrush = PriceTagBrush = diff >= 0 ? UiBrushes.Up : UiBrushes.Down;
        }
        else
        {
            ChangeText = string.Empty;
            ChangeBrush = PriceTagBrush = UiBrushes.Neutral;
        }

        // Every pane is cleared, including hidden ones, so a pane switched on later never shows
        // stale plottables.
        WpfPlot[] plots = { PricePlot, VolumePlot, RsiPlot, MacdPlot };
        foreach (var plot in plots)
        {
            plot.Plot.Clear();
            ChartFont.Apply(plot.Plot);
            ChartDrawing.FadeFrame(plot.Plot);
        }

        // An empty list is still stored, so mouse and pan handlers return early until candles
        // arrive.
        if (candles.Count == 0)
        {
            foreach (var plot in plots)
            {
                ResetAxes(plot.Plot);
                plot.Refresh();
            }
            UpdatePriceTag(null);
            GoLatestButton.Visibility = Visibility.Collapsed;
            return;
        }

        var pricePlot = PricePlot.Plot;
        if (kind == ChartKind.Line)
        {
            // The line uses candle indices as x, the same axis the candles, bars and crosshair
            // use.
            double[] xs = Enumerable.Range(0, candles.Count).Select(i => (double)i).ToArray();
            var line = pricePlot.Add.Scatter(xs, candles.Select(c => c.Ohlc.Close).ToArray());
            line.MarkerSize = 0;
            line.LineWidth = 1.5f;
            line.LineColor = ScottPlot.Color.FromHex("#1D2939");
        }
        else
        {
            var candlePlot = pricePlot.Add.Candlestick(ChartDrawing.ToIndexedOhlcs(candles));
            candlePlot.RisingColor = UpColor;
            candlePlot.FallingColor = DownColor;
        }

        // Colours belong to slots, not periods, so changing a slot's period keeps its colour.
        ScottPlot.Color[] maColors = { ChartDrawing.Ma5Color, ChartDrawing.Ma20Color, ChartDrawing.Ma60Color, ChartDrawing.Ma120Color };
        for (int i = 0; i < _maPeriods.Length; i++)
        {
            if (_maEnabled[i])
                ChartDrawing.AddPriceMovingAverage(pricePlot, candles, _maPeriods[i], maColors[i]);
        }

        if (_showBollinger)
            ChartDrawing.AddBollingerBands(pricePlot, candles);

        foreach (var alert in _alerts)
            pricePlot.Add.HorizontalLine(alert.Price, 1f, ScottPlot.Color.FromHex("#F5A623"), ScottPlot.LinePattern.Dashed);

        AddHighLowAnnotations(pricePlot, candles);
        AddExecutionMarkers(pricePlot, candles);

        if (_showVolume)
        {
            var bars = new List<ScottPlot.Bar>(candles.Count);
            for (int i = 0; i < candles.Count; i++)
            {
                var ohlc = candles[i].Ohlc;
                bars.Add(new ScottPlot.Bar
                {
                    Position = i,
                    ValueBase = 0,
                    Value = candles[i].Volume,
                    FillColor = ohlc.Close >= ohlc.Open ? UpColor : DownColor,
                    LineWidth = 0,
                    Size = ChartDrawing.CandleWidth,
                });
            }
            VolumePlot.Plot.Add.Bars(bars);
            // Volume averages follow the first two price average slots.
            for (int i = 0; i < 2; i++)
            {
                if (_maEnabled[i])
                    ChartDrawing.AddVolumeMovingAverage(VolumePlot.Plot, candles, _maPeriods[i], maColors[i]);
            }
        }

        if (_showRsi)
            ChartDrawing.AddRsi(RsiPlot.Plot, candles);

        if (_showMacd)
        {
            // The MACD series come back by candle index and may hold nulls, which are skipped.
            // With MACD 2 and signal 1.5 the histogram is 0.5 and the range is 2.
            var (macd, signal) = ChartDrawing.AddMacd(MacdPlot.Plot, candles);
            // The MACD pane is kept symmetric around zero, sized by the largest line or histogram
            // value.
            double range = 0;
            for (int i = 0; i < candles.Count; i++)
            {
                if (macd[i] is not double m)
                    continue;
                range = Math.Max(range, Math.Abs(m));
                if (signal[i] is double s)
                    range = Math.Max(range, Math.Max(Math.Abs(s), Math.Abs(m - s)));
            }
            // The range comes from the whole list rather than the visible window, so the MACD pane
            // does not rescale while panning.
            _macdYRange = range > 0 ? range : 1;
        }

        foreach (var plot in plots)
            ChartDrawing.ApplyIndexTicks(plot.Plot, candles);

        // The limits are set last, after every pane has its plottables and ticks.
        ApplyViewRange();
    }

    /// <summary>
    /// 보기 범위(_viewEndIndex, _visibleCount)를 모든 창에 같은 x 범위로 적용하고, y 범위는 보이는
    /// 캔들에 맞춘다. 드래그 중에는 다시 그리지 않고 이 메서드만 불린다.
    /// </summary>
    private void ApplyViewRange()
    {
        if (_candles.Count == 0)
            return;

        // Min keeps a stored end from running past a list that has since become shorter.
        int viewEnd = Math.Min(_viewEndIndex ?? _candles.Count, _candles.Count);
        int viewStart = _visibleCount is int visible ? Math.Max(0, viewEnd - visible) : 0;
        // The end time lets UpdateViewAnchor find the same place again after an interval change.
        _viewEndTime = _viewEndIndex.HasValue ? _candles[viewEnd - 1].Ohlc.DateTime : null;

        double low = double.MaxValue;
        double high = double.MinValue;
        double maxVolume = 0;
        // Y limits come only from the visible candles, so panning rescales the price and volume
        // panes.
        for (int i = viewStart; i < viewEnd; i++)
        {
            low = Math.Min(low, _candles[i].Ohlc.Low);
            high = Math.Max(high, _candles[i].Ohlc.High);
            maxVolume = Math.Max(maxVolume, _candles[i].Volume);
        }

        // Room above and below for the high/low labels; a flat range still gets some height.
        double pad = high > low ? (high - low) * 0.08 : Math.Max(Math.Abs(high) * 0.01, 1);
        double bottom = low - pad;
        double top = high + pad;
        // Half a bar on each side keeps the first and last candle bodies inside; the right edge
        // adds extra room from ChartDrawing.RightMarginFor.
        double left = viewStart - 0.5;
        double right = viewEnd - 0.5 + ChartDrawing.RightMarginFor(viewEnd - viewStart);

        // Only the lowest visible pane shows the time labels.
        WpfPlot bottomPlot = _showMacd ? MacdPlot : _showRsi ? RsiPlot : _showVolume ? VolumePlot : PricePlot;
        // One right gutter width for all panes keeps their plot areas and y axes lined up.
        float rightGutter = EstimateLabelGutter(bottom, top, maxVolume);
        var panes = new (WpfPlot Plot, double Bottom, double Top)[]
        {
            (PricePlot, bottom, top),
            (VolumePlot, 0, maxVolume > 0 ? maxVolume * 1.1 : 1),
            (RsiPlot, 0, 100),
            (MacdPlot, -_macdYRange * 1.1, _macdYRange * 1.1),
        };
        foreach (var (plot, yBottom, yTop) in panes)
        {
            bool showsTime = plot == bottomPlot;
            plot.Plot.Axes.Bottom.TickLabelStyle.IsVisible = showsTime;
            ChartDrawing.ApplyFixedLayout(plot.Plot, plot.DisplayScale,
                showsTime ? ChartDrawing.BottomGutterXLabels : ChartDrawing.BottomGutterPlain, rightGutter);
            plot.Plot.Axes.SetLimits(left, right, yBottom, yTop);
            ChartDrawing.MoveYAxisToRight(plot.Plot, yBottom, yTop);
            plot.Refresh();
        }

        // The price tag is placed after the limits are set because it converts the price through
        // the current axes.
        UpdatePriceTag(_lastPrice);
        GoLatestButton.Visibility = _viewEndIndex.HasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Puts automatic ticks back and a 0 to 1 range in place of the index ticks left from the last
    /// non-empty draw.
    /// </summary>
    private static void ResetAxes(ScottPlot.Plot plot)
    {
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
        plot.Axes.Right.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
        plot.Axes.SetLimits(0, 1, 0, 1);
    }

    /// <summary>
    /// Keeps the view on the same candles when the first candle time changes. If the old first
    /// candle is still in the list, history was prepended: with 60 bars added, an end of 150
    /// becomes 210. If it is gone and the bar span differs, the interval changed and the end is
    /// found again from _viewEndTime. Otherwise the list is taken as a new series, so the view
    /// returns to the latest and the alerts are cleared. On the first call nothing is stored yet,
    /// and no anchoring happens.
    /// </summary>
    private void UpdateViewAnchor(IReadOnlyList<MockCandle> candles)
    {
        DateTime firstTime = candles[0].Ohlc.DateTime;

        if (_firstCandleTime is DateTime previousFirst && firstTime != previousFirst)
        {
            int shift = -1;
            for (int i = 0; i < candles.Count; i++)
            {
                if (candles[i].Ohlc.DateTime == previousFirst)
                {
                    shift = i;
                    break;
                }
            }

            if (shift >= 0)
            {
                if (_viewEndIndex.HasValue)
                    _viewEndIndex += shift;
                // A drag in progress measures from its start end, so that is shifted too, or the
                // view would jump by the prepended count.
                if (_isPanning)
                    _panStartViewEnd += shift;
                _historyExhausted = false;
            }
            else if (_viewEndTime is DateTime viewEndTime && candles[0].Ohlc.TimeSpan != _firstCandleSpan)
            {
                int? newEnd = null;
                // Searches from the newest candle for the last one at or before the stored end
                // time; none found leaves the end null, so the view follows the latest.
                for (int i = candles.Count - 1; i >= 0; i--)
                {
                    if (candles[i].Ohlc.DateTime <= viewEndTime)
                    {
                        newEnd = i + 1;
                        break;
                    }
                }
                _viewEndIndex = newEnd > 0 ? newEnd : null;
                _historyExhausted = false;
            }
            else
            {
                _viewEndIndex = null;
                _historyExhausted = false;
                _alerts.Clear();
            }
        }

        _firstCandleTime = firstTime;
        _firstCandleSpan = candles[0].Ohlc.TimeSpan;
    }

    /// <summary>
    /// Guesses the y label width from the character count of the widest value, at about 7.2 units
    /// per character plus 14. For a top of 12,345.67, the 9 characters give 78.8, inside the 34 to
    /// 80 range. Values below 1 keep up to four decimals.
    /// </summary>
    private static float EstimateLabelGutter(double yBottom, double yTop, double maxVolume)
    {
        static int LabelLength(double value) =>
            value.ToString(Math.Abs(value) < 1 ? "#,##0.####" : "#,##0.##").Length;

        int longest = Math.Max(Math.Max(LabelLength(yBottom), LabelLength(yTop)), LabelLength(maxVolume));
        return Math.Clamp(longest * 7.2f + 14f, 34f, 80f);
    }

    /// <summary>
    /// Marks the highest high and lowest low in the whole list, not just the visible part; on ties
    /// the earliest candle is kept because the comparisons are strict.
    /// </summary>
    private static void AddHighLowAnnotations(ScottPlot.Plot plot, IReadOnlyList<MockCandle> candles)
    {
        int highIndex = 0;
        int lowIndex = 0;
        for (int i = 1; i < candles.Count; i++)
        {
            if (candles[i].Ohlc.High > candles[highIndex].Ohlc.High)
                highIndex = i;
            if (candles[i].Ohlc.Low < candles[lowIndex].Ohlc.Low)
                lowIndex = i;
        }

        var high = candles[highIndex].Ohlc;
        var low = candles[lowIndex].Ohlc;
        string timeFormat = candles[0].Ohlc.TimeSpan < TimeSpan.FromDays(1) ? "HH:mm" : "MM/dd";

        // Labels near an edge point back inward. With 100 candles, a high at index 75 is past 70,
        // so its text ends at the point with the arrow on its right.
        bool highNearRight = highIndex > candles.Count * 0.7;
        string highLabel = highNearRight
            ? $"최고 {high.High:#,##0.##} ({high.DateTime.ToString(timeFormat)})→"
            : $"←최고 {high.High:#,##0.##} ({high.DateTime.ToString(timeFormat)})";
        var highText = plot.Add.Text(highLabel, highIndex, high.High);
        highText.LabelFontName = "Malgun Gothic";
        highText.LabelFontSize = 10f;
        highText.LabelFontColor = ScottPlot.Color.FromHex("#DC3A3A");
        highText.Alignment = highNearRight ? ScottPlot.Alignment.LowerRight : ScottPlot.Alignment.LowerLeft;

        bool lowNearLeft = lowIndex < candles.Count * 0.3;
        string lowLabel = lowNearLeft
            ? $"←최저 {low.Low:#,##0.##} ({low.DateTime.ToString(timeFormat)})"
            : $"최저 {low.Low:#,##0.##} ({low.DateTime.ToString(timeFormat)})→";
        var lowText = plot.Add.Text(lowLabel, lowIndex, low.Low);
        lowText.LabelFontName = "Malgun Gothic";
        lowText.LabelFontSize = 10f;
        lowText.LabelFontColor = ScottPlot.Color.FromHex("#1B5BD7");
        lowText.Alignment = lowNearLeft ? ScottPlot.Alignment.UpperLeft : ScottPlot.Alignment.UpperRight;
    }

    /// <summary>
    /// Each execution goes on the last candle that starts at or before its time; executions earlier
    /// than the first candle are skipped.
    /// </summary>
    private void AddExecutionMarkers(ScottPlot.Plot plot, IReadOnlyList<MockCandle> candles)
    {
        foreach (var execution in _executions)
        {
            int index = FindCandleIndexByTime(candles, execution.Time);
            if (index < 0)
                continue;

            // The marker is created as a circle, and its shape is then set to an up triangle for
            // buys or a down triangle for sells.
            var marker = plot.Add.Marker(index, execution.Price, ScottPlot.MarkerShape.FilledCircle, 10f);
            marker.Shape = execution.IsBuy ? ScottPlot.MarkerShape.FilledTriangleUp : ScottPlot.MarkerShape.FilledTriangleDown;
            marker.Color = execution.IsBuy ? ScottPlot.Color.FromHex("#DC3A3A") : ScottPlot.Color.FromHex("#1B5BD7");
            marker.Size = 10f;
        }
    }

    /// <summary>
    /// Binary search for the last candle whose time is at or before the given time, which needs the
    /// candles in ascending time order. With bars at 9:00, 9:05 and 9:10, 9:07 gives 1. It returns
    /// -1 for an empty list or when every candle is later.
    /// </summary>
    private static int FindCandleIndexByTime(IReadOnlyList<MockCandle> candles, DateTime time)
    {
        int low = 0;
        int high = candles.Count - 1;
        int found = -1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            if (candles[mid].Ohlc.DateTime <= time)
            {
                found = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return found;
    }

    /// <summary>
    /// The tag is placed at the price's y on the pane's right edge and centred using its height
    /// from the last layout, never above the top. If the conversion throws, the tag is hidden.
    /// </summary>
    private void UpdatePriceTag(double? lastPrice)
    {
        if (lastPrice is not double price)
        {
            PriceTag.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var limits = PricePlot.Plot.Axes.GetLimits();
            var pixel = PricePlot.Plot.GetPixel(new ScottPlot.Coordinates(limits.Right, price));
            PriceTag.Visibility = Visibility.Visible;
            Canvas.SetTop(PriceTag, Math.Max(0, pixel.Y / PricePlot.DisplayScale - PriceTag.ActualHeight / 2));
        }
        catch
        {
            PriceTag.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// One alert price; Triggered is set once by CheckPriceAlerts and nothing here resets it, so
    /// each line fires at most once.
    /// </summary>
    private sealed class AlertLine
    {
        public AlertLine(double price)
        {
            Price = price;
        }

        public double Price { get; }

        public bool Triggered { get; set; }
    }
}
