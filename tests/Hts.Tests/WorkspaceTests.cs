/*
 * Round-trips workspace layouts through LayoutStore, which saves a dictionary from slot numbers to
 * LayoutSnapshot objects in one JSON file and loads them back. Each test uses its own temp folder,
 * removed in Dispose, and reads with a new LayoutStore, so only the file carries the data between
 * writer and reader. An unreadable file loads as no slots, while a write that cannot happen throws
 * IOException.
 */
using Hts.App.Services;

namespace Hts.Tests;

// WorkspaceViewModel, FloatingPanelViewModel and MainViewModel use WPF types (Rect, SystemParameters,
// DetachedWindowManager), so only the layout store that persists their slots is linked here.
public sealed class WorkspaceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "hts-layout-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder exists only if a test created it or wrote into it.
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void SavedSlotsComeBackAfterRestart()
    {
        // The folder does not exist yet, so SaveAll has to create it for this test to pass.
        var path = Path.Combine(_dir, "layouts.json");
        var saved = new LayoutSnapshot { SavedAt = new DateTime(2026, 1, 2, 9, 30, 0) };
        // Fields are set away from their defaults, including fractional FX and FW, so each one is
        // checked after the round trip.
        saved.Panels.Add(new PanelLayoutData { Key = "chart-2002", FX = 0.25, FW = 0.5, ZIndex = 7, IsDynamic = true, Number = "2002", SymbolCode = "ES", Interval = "15", ChartKind = "Line" });
        saved.Panels.Add(new PanelLayoutData { Key = "log", IsClosed = true });
        new LayoutStore(path).SaveAll(new Dictionary<int, LayoutSnapshot> { [2] = saved });

        var slots = new LayoutStore(path).LoadAll();

        var slot = Assert.Single(slots);
        Assert.Equal(2, slot.Key);
        Assert.Equal(saved.SavedAt, slot.Value.SavedAt);
        var chart = slot.Value.Panels[0];
        Assert.Equal(("chart-2002", 0.25, 0.5, 7, "2002", "ES", "15", "Line"), (chart.Key, chart.FX, chart.FW, chart.ZIndex, chart.Number, chart.SymbolCode, chart.Interval, chart.ChartKind));
        Assert.True(chart.IsDynamic);
        Assert.True(slot.Value.Panels[1].IsClosed);
    }

    [Fact]
    public void UnreadableFileGivesNoSlotsAndFailedWriteThrowsIOException()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "layouts.json");
        File.WriteAllText(path, "{ not json");
        Assert.Empty(new LayoutStore(path).LoadAll());

        // A file where the folder should be makes the write fail the way WorkspaceViewModel.SaveLayout catches.
        var blocked = new LayoutStore(Path.Combine(path, "layouts.json"));
        // The path puts layouts.json under an existing file, so its folder cannot be created and
        // SaveAll throws IOException.
        Assert.Throws<IOException>(() => blocked.SaveAll(new Dictionary<int, LayoutSnapshot> { [1] = new() }));
    }
}
