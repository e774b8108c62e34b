/*
 * Turns a list of candles into ScottPlot drawings for a stock chart: price candles, date/time
 * ticks, moving averages, Bollinger bands, RSI and MACD. Each candle is placed at its list index
 * on the X axis rather than at its real time, so gaps such as nights or weekends take up no space.
 * Every helper that places ticks, lines or bars uses that same index as X, so they all line up
 * with ToIndexedOhlcs. The layout constants are logical pixel sizes that ApplyFixedLayout
 * multiplies by the display scale.
 */
using Hts.App.Mock;
using ScottPlot;

namespace Hts.App.Panels;

public static class ChartDrawing
{
    /// <summary>
    /// Candle body width in X units. Neighbouring candles are one unit apart, so this leaves a 0.3
    /// gap between them; the MACD histogram bars reuse this width.
    /// </summary>
    public const double CandleWidth = 0.7;

    // 우측 축 가격 라벨이 잘리지 않도록 두는 우측 여백.
    public const float RightLabelGutter = 80f;

    /// <summary>
    /// Empty slots kept past the last candle, as about 3% of the count, rounded and held between 2
    /// and 8. For example, 10 candles give 0.3, which rounds to 0 and is raised to 2; 100 give 3;
    /// 300 give 9, which is capped at 8.
    /// </summary>
    public static double RightMarginFor(int candleCount) =>
        Math.Clamp(Math.Round(candleCount * 0.03), 2, 8);

    public const float LeftGutter = 14f;
    public const float TopGutter = 2f;
    public const float BottomGutterPlain = 2f;
    public const float BottomGutterXLabels = 28f;

    public static readonly Color Ma5Color = Color.FromHex("#E8A33D");
    public static readonly Color Ma20Color = Color.FromHex("#C05AB8");
    public static readonly Color Ma60Color = Color.FromHex("#3D9E5F");
    public static readonly Color Ma120Color = Color.FromHex("#8A8F98");

    /// <summary>
    /// Pins the plot margins in pixels so every panel's data area keeps the same edges. The right
    /// gutter is capped at RightLabelGutter.
    /// </summary>
    public static void ApplyFixedLayout(Plot plot, double displayScale, float bottomGutter, float rightGutter)
    {
        // Scales below 0.1 are raised to 0.1, so padding can't collapse to zero or go negative.
        // For example, scale 1.5 with rightGutter 100 gives 80 × 1.5 = 120 px on the right.
        var scale = (float)Math.Max(displayScale, 0.1);
        plot.Layout.Fixed(new PixelPadding(
            LeftGutter * scale,
            Math.Min(rightGutter, RightLabelGutter) * scale,
            bottomGutter * scale,
            TopGutter * scale));
    }

    public static void FadeFrame(Plot plot)
    {
        // Draws the plot frame in a light grey so it sits behind the data visually.
        plot.Axes.FrameColor(Color.FromHex("#D8DCE2"));
    }

    public static List<OHLC> ToIndexedOhlcs(IReadOnlyList<MockCandle> candles)
    {
        var ohlcs = new List<OHLC>(candles.Count);
        for (var i = 0; i < candles.Count; i++)
        {
            var o = candles[i].Ohlc;
            // DateTime.FromOADate(i) makes ScottPlot place the candle at X = i. The real time
            // stays in the MockCandle, and ApplyIndexTicks reads it back from there for the
            // labels.
            ohlcs.Add(new OHLC(o.Open, o.High, o.Low, o.Close, DateTime.FromOADate(i), TimeSpan.FromDays(CandleWidth)));
        }

        return ohlcs;
    }

    /// <summary>
    /// Requires at least one candle, because candles[0] is read to decide between daily and
    /// intraday labels.
    /// </summary>
    public static void ApplyIndexTicks(Plot plot, IReadOnlyList<MockCandle> candles)
    {
        // Bars shorter than a day count as intraday. Only the first candle is checked, so the list
        // is assumed to share one interval.
        var intraday = candles[0].Ohlc.TimeSpan < TimeSpan.FromDays(1);
        // Aims for about eight evenly spaced labels. For example, 100 candles give a step of
        // ceil(12.5) = 13, which puts ticks at indices 0, 13, …, 91.
        var step = Math.Max(1, (int)Math.Ceiling(candles.Count / 8.0));
        // The SortedSet drops a day-change index that already falls on a step tick, and it keeps
        // the ticks in left-to-right order.
        var majorIndices = new SortedSet<int>();
        for (var i = 0; i < candles.Count; i += step)
        {
            majorIndices.Add(i);
        }

        if (intraday)
        {
            for (var i = 1; i < candles.Count; i++)
            {
                // 날짜가 바뀌는 지점에도 눈금을 추가한다.
                if (candles[i].Ohlc.DateTime.Date != candles[i - 1].Ohlc.DateTime.Date)
                {
                    majorIndices.Add(i);
                }
            }
        }

        var generator = new ScottPlot.TickGenerators.NumericManual();
        foreach (var i in majorIndices)
        {
            var dt = candles[i].Ohlc.DateTime;
            // Index 0 always counts as a new day, so the first intraday label carries its date.
            var newDay = i == 0 || dt.Date != candles[i - 1].Ohlc.DateTime.Date;
            string label;
            if (!intraday)
            {
                label = dt.ToString("MM/dd");
            }
            else if (newDay)
            {
                // On a day change the date goes above the time on two lines; that extra height is
                // what BottomGutterXLabels has room for.
                label = $"{dt:MM/dd}\n{dt:HH:mm}";
            }
            else
            {
                label = $"{dt:HH:mm}";
            }

            generator.AddMajor(i, label);
        }

        // Manual ticks at integer indices replace ScottPlot's date-based ticks, which would read
        // the index positions as 1899/1900 dates.
        plot.Axes.Bottom.TickGenerator = generator;
    }

    /// <summary>
    /// Hides the left axis labels and ticks and shows automatic ticks on the right axis instead.
    /// The right axis range is set to the given bottom and top values.
    /// </summary>
    public static void MoveYAxisToRight(Plot plot, double bottom, double top)
    {
        plot.Axes.Left.TickLabelStyle.IsVisible = false;
        plot.Axes.Left.MajorTickStyle.Length = 0;
        plot.Axes.Left.MinorTickStyle.Length = 0;
        plot.Axes.Right.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
        plot.Axes.Right.Min = bottom;
        plot.Axes.Right.Max = top;
    }

    public static void AddPriceMovingAverage(Plot plot, IReadOnlyList<MockCandle> candles, int period, Color color)
    {
        var (xs, ys) = SimpleMovingAverage(candles, period, static c => c.Ohlc.Close);
        AddMaLine(plot, xs, ys, color);
    }

    public static void AddVolumeMovingAverage(Plot plot, IReadOnlyList<MockCandle> candles, int period, Color color)
    {
        var (xs, ys) = SimpleMovingAverage(candles, period, static c => c.Volume);
        AddMaLine(plot, xs, ys, color);
    }

    /// <summary>
    /// Returns the X index and average for each complete window. The X value is the window's last
    /// candle, so the first point sits at period - 1. For example, period 5 over 10 candles gives 6
    /// points at x = 4 to 9.
    /// </summary>
    private static (List<double> Xs, List<double> Ys) SimpleMovingAverage(
        IReadOnlyList<MockCandle> candles, int period, Func<MockCandle, double> selector)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        // Too few candles gives empty lists, and AddMaLine then draws nothing.
        if (candles.Count < period)
        {
            return (xs, ys);
        }

        var window = new Queue<double>();
        var sum = 0.0;
        for (var i = 0; i < candles.Count; i++)
        {
            var v = selector(candles[i]);
            window.Enqueue(v);
            sum += v;
            if (window.Count > period)
            {
                // Keeps a running sum: the oldest value leaves as the newest enters, so each step
                // costs O(1).
                sum -= window.Dequeue();
            }

            if (window.Count == period)
            {
                xs.Add(i);
                ys.Add(sum / period);
            }
        }

        return (xs, ys);
    }

    /// <summary>
    /// Draws markerless lines for all indicator lines except the Bollinger bands. Empty input adds
    /// no plottable.
    /// </summary>
    private static void AddMaLine(Plot plot, List<double> xs, List<double> ys, Color color)
    {
        if (xs.Count == 0)
        {
            return;
        }

        var ma = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
        ma.MarkerSize = 0;
        ma.LineWidth = 1.5f;
        ma.LineColor = color;
    }

    /// <summary>
    /// Uses the population standard deviation (divided by period, not period - 1) of closes in each
    /// full window. The first band point is at index period - 1.
    /// </summary>
    public static void AddBollingerBands(Plot plot, IReadOnlyList<MockCandle> candles, int period = 20, double multiplier = 2.0)
    {
        if (candles.Count < period)
        {
            return;
        }

        var xs = new List<double>();
        var upper = new List<double>();
        var lower = new List<double>();
        var window = new Queue<double>();
        var sum = 0.0;
        for (var i = 0; i < candles.Count; i++)
        {
            var close = candles[i].Ohlc.Close;
            window.Enqueue(close);
            sum += close;
            if (window.Count > period)
            {
                sum -= window.Dequeue();
            }

            if (window.Count < period)
            {
                continue;
            }

            var mean = sum / period;
            var variance = 0.0;
            foreach (var v in window)
            {
                variance += (v - mean) * (v - mean);
            }

            var sd = Math.Sqrt(variance / period);
            xs.Add(i);
            upper.Add(mean + multiplier * sd);
            lower.Add(mean - multiplier * sd);
        }

        var bandColor = Color.FromHex("#7B8CDE");
        // The upper and lower bands share one colour and width; no fill is drawn between them.
        foreach (var ys in new[] { upper, lower })
        {
            var line = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
            line.MarkerSize = 0;
            line.LineWidth = 1f;
            line.LineColor = bandColor;
        }
    }

    /// <summary>
    /// Follows Wilder's RSI. The result is aligned with the candles and null where undefined. The
    /// first value needs period + 1 candles, because it uses period price changes, and lands at
    /// index period.
    /// </summary>
    public static List<double?> ComputeRsi(IReadOnlyList<MockCandle> candles, int period = 14)
    {
        var rsi = Enumerable.Repeat<double?>(null, candles.Count).ToList();
        if (candles.Count <= period)
        {
            return rsi;
        }

        var gain = 0.0;
        var loss = 0.0;
        // The seed averages are plain means of the first period gains and losses. A flat change
        // counts as a zero gain.
        for (var i = 1; i <= period; i++)
        {
            var delta = candles[i].Ohlc.Close - candles[i - 1].Ohlc.Close;
            if (delta >= 0)
            {
                gain += delta;
            }
            else
            {
                loss -= delta;
            }
        }

        gain /= period;
        loss /= period;
        rsi[period] = RsiValue(gain, loss);

        for (var i = period + 1; i < candles.Count; i++)
        {
            var delta = candles[i].Ohlc.Close - candles[i - 1].Ohlc.Close;
            // Wilder smoothing works like an EMA with alpha 1/period. For period 14, the previous
            // average is weighted 13/14.
            gain = (gain * (period - 1) + Math.Max(delta, 0)) / period;
            loss = (loss * (period - 1) + Math.Max(-delta, 0)) / period;
            rsi[i] = RsiValue(gain, loss);
        }

        return rsi;
    }

    private static double RsiValue(double avgGain, double avgLoss) =>
        avgLoss == 0 ? 100 : 100 - 100 / (1 + avgGain / avgLoss);

    // 처음 period 개 값의 SMA 로 시작하는 지수이동평균(EMA).
    public static List<double?> ComputeEma(IReadOnlyList<MockCandle> candles, int period)
    {
        var ema = Enumerable.Repeat<double?>(null, candles.Count).ToList();
        if (candles.Count < period)
        {
            return ema;
        }

        var sum = 0.0;
        for (var i = 0; i < period; i++)
        {
            sum += candles[i].Ohlc.Close;
        }

        var current = sum / period;
        ema[period - 1] = current;
        // For period 12 this is 2/13 ≈ 0.154 weight on the new close.
        var multiplier = 2.0 / (period + 1);

        for (var i = period; i < candles.Count; i++)
        {
            current = candles[i].Ohlc.Close * multiplier + current * (1 - multiplier);
            ema[i] = current;
        }

        return ema;
    }

    // MACD 선(12EMA - 26EMA), 그 위에 얹힌 시그널 선(9EMA), 둘의 차이로 그린 히스토그램을 그린다.
    public static (List<double?> Macd, List<double?> Signal) AddMacd(Plot plot, IReadOnlyList<MockCandle> candles, int fast = 12, int slow = 26, int signalPeriod = 9)
    {
        var emaFast = ComputeEma(candles, fast);
        var emaSlow = ComputeEma(candles, slow);

        // MACD exists only where both EMAs do, that is from index slow - 1 (25 with the defaults).
        // After that point it stays non-null, which the later ! accesses rely on.
        var macd = Enumerable.Repeat<double?>(null, candles.Count).ToList();
        for (var i = 0; i < candles.Count; i++)
        {
            if (emaFast[i] is { } f && emaSlow[i] is { } s)
            {
                macd[i] = f - s;
            }
        }

        var signal = Enumerable.Repeat<double?>(null, candles.Count).ToList();
        var firstMacd = macd.FindIndex(v => v.HasValue);
        // The signal needs signalPeriod MACD values. With the defaults the first signal is at 25 +
        // 9 - 1 = 33, so at least 34 candles are needed.
        if (firstMacd >= 0 && candles.Count - firstMacd >= signalPeriod)
        {
            var sum = 0.0;
            for (var k = firstMacd; k < firstMacd + signalPeriod; k++)
            {
                sum += macd[k]!.Value;
            }

            var current = sum / signalPeriod;
            signal[firstMacd + signalPeriod - 1] = current;
            var multiplier = 2.0 / (signalPeriod + 1);

            for (var k = firstMacd + signalPeriod; k < candles.Count; k++)
            {
                current = macd[k]!.Value * multiplier + current * (1 - multiplier);
                signal[k] = current;
            }
        }

        var bars = new List<Bar>();
        for (var i = 0; i < candles.Count; i++)
        {
            if (macd[i] is not { } m || signal[i] is not { } sig)
            {
                continue;
            }

            var hist = m - sig;
            bars.Add(new Bar
            {
                Position = i,
                ValueBase = 0,
                Value = hist,
                FillColor = (hist >= 0 ? Colors.Red : Colors.Blue).WithAlpha(0.5),
                LineWidth = 0,
                Size = CandleWidth,
            });
        }

        if (bars.Count > 0)
        {
            plot.Add.Bars(bars);
        }

        var maXs = new List<double>();
        var maMacd = new List<double>();
        var maSignal = new List<double>();
        // The MACD and signal lines are both drawn only where the signal exists, so they start at
        // the same X.
        for (var i = 0; i < candles.Count; i++)
        {
            if (signal[i] is not { } sv)
            {
                continue;
            }

            maXs.Add(i);
            maMacd.Add(macd[i]!.Value);
            maSignal.Add(sv);
        }

        AddMaLine(plot, maXs, maMacd, Ma5Color);
        AddMaLine(plot, maXs, maSignal, Ma20Color);
        // The computed series are returned so the caller can reuse values without computing them
        // again.
        return (macd, signal);
    }

    public static void AddRsi(Plot plot, IReadOnlyList<MockCandle> candles, int period = 14)
    {
        var rsi = ComputeRsi(candles, period);
        var xs = new List<double>();
        var ys = new List<double>();
        for (var i = 0; i < rsi.Count; i++)
        {
            if (rsi[i] is not { } v)
            {
                continue;
            }

            xs.Add(i);
            ys.Add(v);
        }

        AddMaLine(plot, xs, ys, Ma5Color);
        // Dashed reference lines at the usual 30 and 70 RSI levels. The width passed in the call
        // is then replaced by 1.
        foreach (var level in new[] { 30.0, 70.0 })
        {
            var line = plot.Add.HorizontalLine(level, 2);
            line.LinePattern = LinePattern.Dashed;
            line.LineWidth = 1f;
            line.LineColor = Color.FromHex("#8A8F98");
        }
    }
}
