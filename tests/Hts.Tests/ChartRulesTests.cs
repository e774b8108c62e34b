using Hts.App.Services;

namespace Hts.Tests;

// CandleTickUpdater, ChartDrawing and AnalysisChartPanelViewModel need Mock.MockCandle, which lives in
// MockData.cs beside the WPF-typed sample rows (MockDtos.cs, System.Windows.Media), so they can't be
// linked here. The chart's redraw throttle is WPF-free and is linked instead.
public sealed class ChartRulesTests
{
    // Runs posted callbacks at once, standing in for the UI thread.
    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    [Fact]
    public async Task BurstOfTicksDrawsAtOnceThenOnceMore()
    {
        int draws = 0;
        var throttler = new RedrawThrottler(new InlineContext(), () => Interlocked.Increment(ref draws));

        for (int i = 0; i < 5; i++)
            throttler.Request();
        Assert.Equal(1, draws);

        // The trailing redraw comes after the 250 ms interval; a loaded machine may take longer.
        for (int waited = 0; draws < 2 && waited < 5000; waited += 50)
            await Task.Delay(50);
        Assert.Equal(2, draws);
    }

    [Fact]
    public async Task CancelDropsThePendingRedraw()
    {
        int draws = 0;
        var throttler = new RedrawThrottler(new InlineContext(), () => Interlocked.Increment(ref draws));

        throttler.Request();
        throttler.Request();
        throttler.Cancel();

        await Task.Delay(600);
        Assert.Equal(1, draws);
    }
}
