/*
 * Tracks panels torn off into separate windows, keyed by panel key, with at most one window per
 * key. Undock turns an on-screen element's position into DIPs and calls UndockAt, which creates
 * and registers the window; the window's Closed handler removes the entry. Redock,
 * CloseForPanelClose and CloseAll mark the entry to suppress the notification before closing, so
 * PanelWindowClosed is raised, and IsDockedOut reset by the handler, only when the window is
 * closed some other way, such as directly by the user.
 */
using System.Windows;
using System.Windows.Media;
using global::ScottPlot.WPF;
using Hts.App.ViewModels;
using Hts.Core.Models;

namespace Hts.App.Views;

public static class DetachedWindowManager
{
    private static readonly Dictionary<string, Entry> _entries = new();

    public static event EventHandler<string>? PanelWindowClosed;

    public static bool IsDockedOut(string key) => _entries.ContainsKey(key);

    /// <summary>현재 떼어낸 패널의 실제 화면 영역. 떼어내지 않았다면 null.</summary>
    public static Rect? GetWindowRect(string key)
    {
        if (!_entries.TryGetValue(key, out var entry)) return null;
        var w = entry.Window;
        return new Rect(w.Left, w.Top, w.Width, w.Height);
    }

    /// <summary>패널의 현재 화면 위치에 분리 창을 띄웁니다.</summary>
    public static void Undock(FloatingPanelViewModel panel, FrameworkElement source)
    {
        var topLeft = source.PointToScreen(new Point(0, 0));
        // PointToScreen gives device pixels, and dividing by the transform's scale gives DIPs,
        // e.g. at 1.5 scaling a device X of 300 becomes 200; with no presentation source the
        // identity matrix leaves values unchanged.
        var dpi = PresentationSource.FromVisual(source)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var deviceRect = new Rect(topLeft.X / dpi.M11, topLeft.Y / dpi.M22, panel.Width, panel.Height);
        UndockAt(panel, deviceRect);
    }

    /// <param name="screenRect">DIP 단위 화면 좌표</param>
    public static void UndockAt(FloatingPanelViewModel panel, Rect screenRect)
    {
        // A panel that is already undocked keeps its existing window and no second one is made.
        if (_entries.ContainsKey(panel.Panel.Key)) return;
        // Sizes are clamped to at least 340 by 200, so a 300 by 150 panel opens as a 340 by 200
        // window.
        var window = new DetachedPanelWindow(panel)
        {
            Left = screenRect.X,
            Top = screenRect.Y,
            Width = Math.Max(340, screenRect.Width),
            Height = Math.Max(200, screenRect.Height)
        };
        var entry = new Entry { Panel = panel, Window = window };
        _entries[panel.Panel.Key] = entry;
        window.RedockRequested += (_, _) => Redock(panel.Panel.Key);
        window.Closed += (_, _) =>
        {
            _entries.Remove(panel.Panel.Key);
            if (!entry.SuppressCloseEvent)
            {
                panel.IsDockedOut = false;
                PanelWindowClosed?.Invoke(null, panel.Panel.Key);
            }
        };
        panel.IsDockedOut = true;
        window.Show();
        window.Activate();
    }

    public static void Activate(string key)
    {
        if (!_entries.TryGetValue(key, out var entry)) return;
        if (entry.Window.WindowState == WindowState.Minimized)
            entry.Window.WindowState = WindowState.Normal;
        entry.Window.Activate();
    }

    public static void Redock(string key)
    {
        if (!_entries.TryGetValue(key, out var entry)) return;
        entry.SuppressCloseEvent = true;
        entry.Window.Close();
        entry.Panel.IsDockedOut = false;
    }

    /// <summary>패널 전체를 닫을 때 분리된 창도 닫힘 이벤트 없이 함께 닫는다.</summary>
    public static void CloseForPanelClose(string key)
    {
        if (!_entries.TryGetValue(key, out var entry)) return;
        entry.SuppressCloseEvent = true;
        entry.Window.Close();
    }

    public static void CloseAll()
    {
        // The list is a snapshot because each Close runs the Closed handler, which removes entries
        // from the dictionary being looped over.
        foreach (var entry in _entries.Values.ToList())
        {
            entry.SuppressCloseEvent = true;
            entry.Window.Close();
            entry.Panel.IsDockedOut = false;
        }
        _entries.Clear();
    }

    private sealed class Entry
    {
        public required FloatingPanelViewModel Panel { get; init; }
        public required DetachedPanelWindow Window { get; init; }
        public bool SuppressCloseEvent { get; set; }
    }
}
