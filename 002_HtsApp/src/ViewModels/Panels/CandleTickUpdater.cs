/*
 * Folds each price tick into the last candle of a list. A tick whose floored bar time is later
 * than the last bar's start opens a new flat bar and trims the oldest bars down to the target
 * count. Any other tick widens the last bar's high and low, sets its close and adds to its volume.
 */
namespace Hts.App.ViewModels.Panels;

internal static class CandleTickUpdater
{
    public static DateTime FloorBarTime(DateTime time, TimeSpan span)
    {
        // Spans of a day or more are floored on UTC ticks and returned as local time, so daily
        // bars start at UTC midnight shown in local time.
        if (span >= TimeSpan.FromDays(1))
        {
            var utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            var floored = new DateTime(utc.Ticks - utc.Ticks % span.Ticks, DateTimeKind.Utc);
            return floored.ToLocalTime();
        }

        return new DateTime(time.Ticks - time.Ticks % span.Ticks, time.Kind);
    }

    public static void Apply(
        List<Mock.MockCandle> candles,
        DateTime now,
        TimeSpan span,
        int targetCount,
        double price,
        double volumeDelta)
    {
        var barTime = FloorBarTime(now, span);
        // The list must not be empty, since indexing the last element of an empty list throws.
        var last = candles[^1];

        // With a one-minute span, a tick at 10:03:27 floors to 10:03:00; if the last bar starts at
        // 10:02:00, a new bar opens.
        if (barTime > last.Ohlc.DateTime)
        {
            candles.Add(new Mock.MockCandle
            {
                Ohlc = new ScottPlot.OHLC(price, price, price, price, barTime, span),
                Volume = volumeDelta
            });

            while (candles.Count > targetCount)
            {
                candles.RemoveAt(0);
            }

            return;
        }

        candles[^1] = new Mock.MockCandle
        {
            Ohlc = new ScottPlot.OHLC(
                last.Ohlc.Open,
                Math.Max(last.Ohlc.High, price),
                Math.Min(last.Ohlc.Low, price),
                price,
                last.Ohlc.DateTime,
                last.Ohlc.TimeSpan),
            Volume = last.Volume + volumeDelta
        };
    }
}
