/*
 * Keeps the open, closed and detached state of floating panels inside a resizable screen area,
 * with positions held as fractions of the area size so that they scale when the area changes.
 * Default panels are registered first, and the first positive SetAreaSize call builds their
 * layout; later opens, closes, reopens and tab clicks move default panels between Panels and
 * ClosedPanels. Dynamic panels are added and removed together with their own tab, and their view
 * model is disposed when they go. SaveLayout turns the current state into a numbered
 * LayoutSnapshot, and LoadLayout tears everything down and rebuilds it from one. Every z-order
 * value comes from a single counter, _topZ, which is reset and then raised during rebuilds.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.App.Views;

namespace Hts.App.ViewModels;

// 스크린 영역 안에서 동작하는 플로팅 창 워크스페이스.
//
// 상태는 다음과 같이 나뉜다:
//   - 현재 상태: 화면에 실제 떠 있는 창(Panels 컬렉션)과 그 위치/크기.
//   - 닫힌 상태: 닫힌 기본 창은 Panels에서 제거되어 ClosedPanels로 옮겨지고,
//     목록 클릭으로 이 워크스페이스 안에서 다시 생성된다. 동적 창은 닫히면 완전히 해제된다.
//   - 분리 상태: 별도 OS 창으로 옮겨 간 상태는 FloatingPanelViewModel.IsDockedOut으로 표현되며
//     DetachedWindowManager가 그 창을 관리한다. 분리 창이 닫히면 이 워크스페이스의 창도 닫힌다.
// ZOrder는 이 ViewModel 한 곳에서만 관리한다.
public partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Persists the whole slot dictionary; SaveLayout writes every slot at once, not just the
    /// changed one.
    /// </summary>
    private readonly LayoutStore _store;
    /// <summary>
    /// Saved layouts keyed by slot number, read once at construction and then kept in memory as the
    /// source for HasLayout, LayoutSavedAt and LoadLayout.
    /// </summary>
    private readonly Dictionary<int, LayoutSnapshot> _savedLayouts;
    /// <summary>
    /// Highest z-index handed out so far; each bring-to-front increments it, so the newest raised
    /// panel always gets the largest value.
    /// </summary>
    private int _topZ;

    // 저장된 동적 창 레이아웃을 복원할 때 새 창을 만드는 팩토리.
    // 만들 수 없는 창이면 null을 돌려주고, 그 창은 복원되지 않는다.
    public Func<PanelLayoutData, PanelDescriptor?>? DynamicPanelFactory { get; set; }

    // 기본 창으로 등록되지 않은 창은 동적 창이다.
    private bool IsDynamic(PanelDescriptor panel) =>
        _defaults.All(d => !ReferenceEquals(d.Panel, panel));

    /// <summary>
    /// Raised after every SaveLayout and every successful LoadLayout, including when the save to
    /// disk failed.
    /// </summary>
    public event EventHandler? LayoutSlotsChanged;

    /// <summary>
    /// Stays 0 until the first positive SetAreaSize; most layout operations return early while
    /// either dimension is not positive.
    /// </summary>
    public double AreaWidth { get; private set; }
    public double AreaHeight { get; private set; }

    /// <summary>
    /// Registration order sets the default tab order and the initial z-order in ResetToDefault.
    /// </summary>
    private readonly List<PanelDefault> _defaults = new();

    public ObservableCollection<FloatingPanelViewModel> Panels { get; } = new();
    public ObservableCollection<PanelDescriptor> ClosedPanels { get; } = new();
    public ObservableCollection<PanelTabViewModel> PanelTabs { get; } = new();

    [ObservableProperty]
    private string _layoutStatusText = string.Empty;

    /// <summary>
    /// Only receives the store; no panels exist until Register and SetAreaSize have run.
    /// </summary>
    public WorkspaceViewModel(LayoutStore store)
    {
        _store = store;
        _savedLayouts = store.LoadAll();
        // Any add or remove in either collection recomputes every tab's IsOpen flag.
        Panels.CollectionChanged += (_, _) => RefreshTabStates();
        ClosedPanels.CollectionChanged += (_, _) => RefreshTabStates();
        // The detached-window event carries only a key, so the matching panel is found by key;
        // ClosePanel then applies the normal default-or-dynamic close rules.
        DetachedWindowManager.PanelWindowClosed += (_, key) =>
        {
            var closing = Panels.FirstOrDefault(p => p.Panel.Key == key);
            if (closing != null)
            {
                ClosePanel(closing);
            }
        };
    }

    private void EnsureTabs()
    {
        // The tabs are rebuilt only when the count of default (non-dynamic) tabs differs from the
        // number of registered defaults, so open clones keep their tabs.
        if (PanelTabs.Count(t => !IsDynamic(t.Panel)) == _defaults.Count)
        {
            return;
        }
        PanelTabs.Clear();
        foreach (var def in _defaults)
        {
            PanelTabs.Add(new PanelTabViewModel(def.Panel));
        }
    }

    private void RefreshTabStates()
    {
        foreach (var tab in PanelTabs)
        {
            // Detached panels stay in Panels, so their tabs still count as open.
            tab.IsOpen = Panels.Any(p => ReferenceEquals(p.Panel, tab.Panel));
        }
    }

    // 탭 클릭: 분리된 창이면 그 창을 활성화하고, 열려 있으면 닫고, 닫혀 있으면 연다.
    [RelayCommand]
    private void ActivateTab(PanelTabViewModel? tab)
    {
        if (tab == null)
        {
            return;
        }
        // Matched by key rather than by reference, unlike RefreshTabStates.
        var open = Panels.FirstOrDefault(p => p.Panel.Key == tab.Panel.Key);
        if (open != null && open.IsDockedOut)
        {
            DetachedWindowManager.Activate(open.Panel.Key);
            return;
        }
        if (open != null)
        {
            ClosePanel(open);
            return;
        }
        OpenOrBringToFront(tab.Panel.Key);
    }

    // 기본 창 등록. 위치/크기는 스크린 영역 비율이다.
    public void Register(PanelDescriptor panel, double fx, double fy, double fw, double fh, bool startClosed = false) =>
        _defaults.Add(new PanelDefault(panel, fx, fy, fw, fh, startClosed));

    // 영역 크기가 처음 정해지면 기본 배치를 만들고, 이후에는 열린 창을 같은 비율로 늘리거나 줄인다.
    public void SetAreaSize(double width, double height)
    {
        // A zero or negative size is ignored, leaving the last known size and positions in place.
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // The first valid size builds the default layout instead of scaling, because there is no
        // previous size to scale from.
        if (AreaWidth <= 0 || AreaHeight <= 0)
        {
            AreaWidth = width;
            AreaHeight = height;
            ResetToDefault();
            return;
        }
        // For example, when the area grows from 1000 to 1500 wide, scaleX is 1.5, so a panel at X
        // 200 with width 400 moves to X 300 with width 600.
        double scaleX = width / AreaWidth;
        double scaleY = height / AreaHeight;
        AreaWidth = width;
        AreaHeight = height;
        foreach (var panel in Panels)
        {
            // Maximized panels are not scaled; they are resized to exactly fill the new area.
            if (panel.IsMaximized)
            {
                panel.X = 0;
                panel.Y = 0;
                panel.Width = width;
                panel.Height = height;
            }
            else
            {
                panel.X *= scaleX;
                panel.Y *= scaleY;
                panel.Width *= scaleX;
                panel.Height *= scaleY;
            }
        }
    }

    public void ResetToDefault()
    {
        if (AreaWidth <= 0 || AreaHeight <= 0)
        {
            return;
        }
        // Detached OS windows are closed before their panels are removed from Panels.
        DetachedWindowManager.CloseAll();
        RemoveDynamicPanels();
        EnsureTabs();
        foreach (var panel in Panels)
        {
            NotifyClosed(panel);
        }
        Panels.Clear();
        ClosedPanels.Clear();
        // z-order restarts, so open defaults get 1, 2, 3 and so on in registration order, and
        // later-registered panels are drawn on top.
        _topZ = 0;
        foreach (var def in _defaults)
        {
            if (def.StartClosed)
            {
                ClosedPanels.Add(def.Panel);
            }
            else
            {
                // Fractions become pixels; for example, FX 0.25 in a 1200-wide area gives X 300.
                var floating = CreateFloating(def, def.FX * AreaWidth, def.FY * AreaHeight,
                    def.FW * AreaWidth, def.FH * AreaHeight, ++_topZ);
                Panels.Add(floating);
                NotifyOpened(floating);
            }
        }
    }

    private FloatingPanelViewModel CreateFloating(PanelDefault def, double x, double y, double width, double height, int zIndex) =>
        new(this, def.Panel, x, y, width, height, def.FX, def.FY, def.FW, def.FH) { ZIndex = zIndex };

    public void BringToFront(FloatingPanelViewModel panel) => panel.ZIndex = ++_topZ;

    private static void NotifyOpened(FloatingPanelViewModel panel) =>
        (panel.Panel.ViewModel as IPanelActivationAware)?.OnPanelOpened();

    private static void NotifyClosed(FloatingPanelViewModel panel) =>
        (panel.Panel.ViewModel as IPanelActivationAware)?.OnPanelClosed();

    // 최대화는 한 번에 한 창만: 다른 최대화 창은 원래 자리로 되돌린다.
    public void ToggleMaximize(FloatingPanelViewModel panel)
    {
        if (panel.IsMaximized)
        {
            // Un-maximizing only restores the rectangle that SaveRect stored when the panel was
            // maximized.
            panel.IsMaximized = false;
            panel.RestoreSavedRect();
            return;
        }
        // Any other maximized panel is restored first so that at most one panel fills the area.
        foreach (var other in Panels.Where(p => p.IsMaximized))
        {
            other.IsMaximized = false;
            other.RestoreSavedRect();
        }
        // The rectangle is saved before it is overwritten so that a later toggle can restore it.
        panel.SaveRect();
        panel.IsMaximized = true;
        panel.X = 0;
        panel.Y = 0;
        panel.Width = AreaWidth;
        panel.Height = AreaHeight;
        BringToFront(panel);
    }

    // 기본 창은 닫힌 목록으로 옮기고, 동적 창은 탭까지 없애고 뷰모델을 해제한다.
    public void ClosePanel(FloatingPanelViewModel panel)
    {
        if (panel.IsDockedOut)
        {
            DetachedWindowManager.CloseForPanelClose(panel.Panel.Key);
        }
        // Listeners are notified before the view model is disposed or the panel is removed.
        NotifyClosed(panel);
        if (IsDynamic(panel.Panel))
        {
            // Dynamic panels are never put into ClosedPanels; their tab and view model are dropped
            // for good.
            Panels.Remove(panel);
            var tab = PanelTabs.FirstOrDefault(t => ReferenceEquals(t.Panel, panel.Panel));
            if (tab != null)
            {
                PanelTabs.Remove(tab);
            }
            (panel.Panel.ViewModel as IDisposable)?.Dispose();
            return;
        }
        // Added to ClosedPanels before removal from Panels, so both collection change events
        // refresh the tab state.
        ClosedPanels.Add(panel.Panel);
        Panels.Remove(panel);
    }

    public FloatingPanelViewModel AddDynamicPanel(PanelDescriptor panel, double fx, double fy, double fw, double fh)
    {
        // Default tabs are rebuilt first; if EnsureTabs ran after the new tab was added, its
        // default-count check could clear and drop that tab.
        EnsureTabs();
        // The given fractions are stored both as the pixel rectangle and as the panel's base
        // fractions.
        var floating = new FloatingPanelViewModel(this, panel, fx * AreaWidth, fy * AreaHeight,
            fw * AreaWidth, fh * AreaHeight, fx, fy, fw, fh)
        {
            ZIndex = ++_topZ
        };
        Panels.Add(floating);
        PanelTabs.Add(new PanelTabViewModel(panel));
        NotifyOpened(floating);
        return floating;
    }

    private void RemoveDynamicPanels()
    {
        // ToList copies the matches first because the loop removes items from the collection it
        // queries.
        foreach (var panel in Panels.Where(p => IsDynamic(p.Panel)).ToList())
        {
            NotifyClosed(panel);
            (panel.Panel.ViewModel as IDisposable)?.Dispose();
            Panels.Remove(panel);
        }
        // Tabs are removed in a second pass because a dynamic tab can exist even when its panel is
        // no longer in Panels.
        foreach (var tab in PanelTabs.Where(t => IsDynamic(t.Panel)).ToList())
        {
            PanelTabs.Remove(tab);
        }
    }

    // 닫힌 기본 창을 기본 위치/크기로 다시 연다.
    [RelayCommand]
    private void Reopen(PanelDescriptor? panel)
    {
        if (panel == null)
        {
            return;
        }
        // Only registered defaults that are currently in ClosedPanels can be reopened; anything
        // else is ignored.
        var def = _defaults.FirstOrDefault(d => ReferenceEquals(d.Panel, panel));
        if (def == null || !ClosedPanels.Contains(panel))
        {
            return;
        }
        ClosedPanels.Remove(panel);
        // Reopens at the default rectangle, not at the last position the panel had before closing.
        var floating = CreateFloating(def, def.FX * AreaWidth, def.FY * AreaHeight,
            def.FW * AreaWidth, def.FH * AreaHeight, ++_topZ);
        Panels.Add(floating);
        NotifyOpened(floating);
    }

    // 열려 있으면 맨 앞으로, 닫혀 있으면 다시 열고, 어디에도 없으면 기본값으로 새로 만든다.
    public void OpenOrBringToFront(string key)
    {
        var open = Panels.FirstOrDefault(p => p.Panel.Key == key);
        if (open != null)
        {
            BringToFront(open);
            return;
        }
        var closed = ClosedPanels.FirstOrDefault(p => p.Key == key);
        if (closed != null)
        {
            Reopen(closed);
            return;
        }
        // The third case, a registered default that is neither open nor closed, needs a valid area
        // size to place it.
        if (AreaWidth <= 0 || AreaHeight <= 0)
        {
            return;
        }
        var def = _defaults.FirstOrDefault(d => d.Panel.Key == key);
        if (def != null)
        {
            var floating = CreateFloating(def, def.FX * AreaWidth, def.FY * AreaHeight,
                def.FW * AreaWidth, def.FH * AreaHeight, ++_topZ);
            Panels.Add(floating);
            NotifyOpened(floating);
        }
    }

    // 기본 크기로 되돌리되 위치는 영역 안에 들어오도록만 맞춘다.
    public void RestorePanelToDefault(FloatingPanelViewModel panel)
    {
        var def = _defaults.FirstOrDefault(d => ReferenceEquals(d.Panel, panel.Panel));
        if (def == null)
        {
            return;
        }
        // A maximized panel is first restored through ToggleMaximize so that its maximized state
        // is cleared.
        if (panel.IsMaximized)
        {
            ToggleMaximize(panel);
        }
        panel.Width = def.FW * AreaWidth;
        panel.Height = def.FH * AreaHeight;
        // Math.Max(0, ...) keeps the upper clamp bound non-negative when the panel is wider than
        // the area. For example, with area width 1000 and width 400, an X of 800 is clamped to
        // 600.
        panel.X = Math.Clamp(panel.X, 0, Math.Max(0, AreaWidth - panel.Width));
        panel.Y = Math.Clamp(panel.Y, 0, Math.Max(0, AreaHeight - panel.Height));
        BringToFront(panel);
    }

    public bool HasLayout(int slot) => _savedLayouts.ContainsKey(slot);

    public DateTime? LayoutSavedAt(int slot) =>
        _savedLayouts.TryGetValue(slot, out var snapshot) ? snapshot.SavedAt : null;

    public void SaveLayout(int slot)
    {
        if (AreaWidth <= 0 || AreaHeight <= 0)
        {
            return;
        }
        var snapshot = new LayoutSnapshot { SavedAt = DateTime.Now };
        foreach (var panel in Panels)
        {
            // Positions come from BaseRect rather than the live X/Y, then divided by the area
            // size; for example, x 300 in a 1200-wide area is saved as 0.25.
            var (x, y, width, height) = panel.BaseRect;
            var data = new PanelLayoutData
            {
                Key = panel.Panel.Key,
                FX = x / AreaWidth,
                FY = y / AreaHeight,
                FW = width / AreaWidth,
                FH = height / AreaHeight,
                ZIndex = panel.ZIndex,
                IsMaximized = panel.IsMaximized
            };
            if (panel.IsDockedOut)
            {
                // Screen coordinates are recorded only when the detached window returns a
                // rectangle; otherwise the panel is saved as docked in.
                var rect = DetachedWindowManager.GetWindowRect(panel.Panel.Key);
                if (rect is Rect screen)
                {
                    data.IsDockedOut = true;
                    data.ScreenX = screen.X;
                    data.ScreenY = screen.Y;
                    data.ScreenW = screen.Width;
                    data.ScreenH = screen.Height;
                }
            }
            // Dynamic entries carry their Number and, for chart view models, symbol, interval and
            // chart kind, which DynamicPanelFactory receives on load.
            if (IsDynamic(panel.Panel))
            {
                data.IsDynamic = true;
                data.Number = panel.Panel.Number;
                if (panel.Panel.ViewModel is IChartPanelState chart)
                {
                    data.SymbolCode = chart.SymbolCode;
                    data.Interval = chart.Interval;
                    data.ChartKind = chart.ChartKindName;
                }
            }
            snapshot.Panels.Add(data);
        }
        foreach (var closed in ClosedPanels)
        {
            // Closed panels are saved with only their key, so they keep no position.
            snapshot.Panels.Add(new PanelLayoutData { Key = closed.Key, IsClosed = true });
        }
        try
        {
            // The in-memory slot is replaced before writing, so it stays updated even if SaveAll
            // throws.
            _savedLayouts[slot] = snapshot;
            _store.SaveAll(_savedLayouts);
            LayoutStatusText = $"레이아웃 {slot} 저장됨 ({snapshot.SavedAt:HH:mm:ss})";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            LayoutStatusText = "레이아웃 저장 실패: " + ex.Message;
        }
        LayoutSlotsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void LoadLayout(int slot)
    {
        if (!_savedLayouts.TryGetValue(slot, out var snapshot) || AreaWidth <= 0 || AreaHeight <= 0)
        {
            return;
        }
        // Teardown order matters: detached windows are closed first, then dynamic view models are
        // disposed and removed with their tabs, then the remaining panels are notified before the
        // collections are cleared.
        DetachedWindowManager.CloseAll();
        RemoveDynamicPanels();
        EnsureTabs();
        foreach (var panel in Panels)
        {
            NotifyClosed(panel);
        }
        Panels.Clear();
        ClosedPanels.Clear();
        _topZ = 0;
        FloatingPanelViewModel? maximized = null;
        // Entries are applied in saved order, and each restored panel keeps its saved z-index
        // instead of being renumbered.
        foreach (var data in snapshot.Panels)
        {
            var def = _defaults.FirstOrDefault(d => d.Panel.Key == data.Key);
            // A key with no registered default is restored only if it is a dynamic panel that was
            // open and the factory returns a descriptor; any other unknown key is skipped.
            if (def == null)
            {
                if (data != null && data.IsDynamic && !data.IsClosed)
                {
                    var descriptor = DynamicPanelFactory?.Invoke(data);
                    if (descriptor != null)
                    {
                        var floating = new FloatingPanelViewModel(this, descriptor, data.FX * AreaWidth, data.FY * AreaHeight,
                            data.FW * AreaWidth, data.FH * AreaHeight, data.FX, data.FY, data.FW, data.FH)
                        {
                            ZIndex = data.ZIndex
                        };
                        Panels.Add(floating);
                        PanelTabs.Add(new PanelTabViewModel(descriptor));
                        // _topZ follows the largest restored z-index so that the next
                        // bring-to-front lands above every loaded panel.
                        _topZ = Math.Max(_topZ, data.ZIndex);
                        RestoreDockedOut(floating, data);
                        NotifyOpened(floating);
                    }
                }
            }
            else if (data.IsClosed)
            {
                ClosedPanels.Add(def.Panel);
            }
            else
            {
                var floating = CreateFloating(def, data.FX * AreaWidth, data.FY * AreaHeight,
                    data.FW * AreaWidth, data.FH * AreaHeight, data.ZIndex);
                Panels.Add(floating);
                NotifyOpened(floating);
                _topZ = Math.Max(_topZ, data.ZIndex);
                // If several entries are flagged as maximized, only the last one is kept.
                if (data.IsMaximized)
                {
                    maximized = floating;
                }
                RestoreDockedOut(floating, data);
            }
        }
        // 저장 이후 새로 등록된 기본 창은 닫힌 상태로 둔다.
        foreach (var def in _defaults)
        {
            if (Panels.All(p => !ReferenceEquals(p.Panel, def.Panel)) && !ClosedPanels.Contains(def.Panel))
            {
                ClosedPanels.Add(def.Panel);
            }
        }
        // Maximizing happens after every panel exists, so ToggleMaximize can save its rectangle,
        // fill the area and raise it above the others.
        if (maximized != null)
        {
            ToggleMaximize(maximized);
        }
        LayoutStatusText = $"레이아웃 {slot} 불러옴 ({snapshot.SavedAt:yy.MM.dd HH:mm} 저장)";
        LayoutSlotsChanged?.Invoke(this, EventArgs.Empty);
    }

    // 분리되어 저장된 창은 그 자리가 현재 가상 화면과 겹칠 때만 다시 분리한다.
    private static void RestoreDockedOut(FloatingPanelViewModel floating, PanelLayoutData data)
    {
        // All four screen values must be present; a partial rectangle leaves the panel docked.
        if (data == null || !data.IsDockedOut
            || !data.ScreenX.HasValue || !data.ScreenY.HasValue
            || !data.ScreenW.HasValue || !data.ScreenH.HasValue)
        {
            return;
        }
        var saved = new Rect(data.ScreenX.Value, data.ScreenY.Value, data.ScreenW.Value, data.ScreenH.Value);
        // The virtual screen covers all monitors, so a window saved on a monitor that is no longer
        // attached stays docked in the workspace.
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (virtualScreen.IntersectsWith(saved))
        {
            DetachedWindowManager.UndockAt(floating, saved);
        }
    }

    /// <summary>
    /// FX, FY, FW and FH are fractions of the area size; StartClosed puts the panel into
    /// ClosedPanels on reset instead of opening it.
    /// </summary>
    private sealed record PanelDefault(PanelDescriptor Panel, double FX, double FY, double FW, double FH, bool StartClosed);
}
