/*
 * Tracks the position, size, stacking order and maximize state of one floating panel in a
 * workspace, and clamps drags and resizes against the workspace area. The commands pass this
 * instance to the workspace, which carries out maximize, close, bring-to-front and
 * restore-to-default. SaveRect and RestoreSavedRect keep a separate rectangle, and BaseRect
 * reports it while IsMaximized is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Hts.App.ViewModels;

public partial class FloatingPanelViewModel : ObservableObject
{
    /// <summary>
    /// How many pixels of the panel must stay inside the workspace while dragging, so the panel can
    /// still be grabbed.
    /// </summary>
    private const int MinVisible = 40;

    private readonly WorkspaceViewModel _workspace;

    [ObservableProperty]
    private double _x;
    [ObservableProperty]
    private double _y;
    [ObservableProperty]
    private double _width;
    [ObservableProperty]
    private double _height;
    [ObservableProperty]
    private int _zIndex;

    [ObservableProperty]
    private bool _isMaximized;

    [ObservableProperty]
    private bool _isDockedOut;

    private double _restoreX;
    private double _restoreY;
    private double _restoreWidth;
    private double _restoreHeight;

    public PanelDescriptor Panel { get; }
    public double DefaultFX { get; }
    public double DefaultFY { get; }
    public double DefaultFW { get; }
    public double DefaultFH { get; }

    public double MinWidth { get; } = 320;
    public double MinHeight { get; } = 240;

    public FloatingPanelViewModel(WorkspaceViewModel workspace, PanelDescriptor panel,
        double x, double y, double width, double height,
        double defaultFX, double defaultFY, double defaultFW, double defaultFH)
    {
        _workspace = workspace;
        Panel = panel;
        _x = x;
        _y = y;
        _width = width;
        _height = height;
        DefaultFX = defaultFX;
        DefaultFY = defaultFY;
        DefaultFW = defaultFW;
        DefaultFH = defaultFH;
    }

    /// <summary>
    /// While maximized, this returns the rectangle stored by SaveRect instead of the current
    /// bounds, so callers always get the unmaximized geometry.
    /// </summary>
    public (double x, double y, double width, double height) BaseRect
        => IsMaximized ? (_restoreX, _restoreY, _restoreWidth, _restoreHeight)
                          : (X, Y, Width, Height);

    public void MoveBy(double dx, double dy)
    {
        if (IsMaximized) return;

        // X may go negative down to -Width + MinVisible, which leaves 40 pixels showing on the
        // left. For example, Width 400 allows X from -360 up to AreaWidth - 40. Math.Max(0, ...)
        // keeps the upper bound from going negative when the area is narrower than 40.
        X = Math.Clamp(X + dx, -Width + MinVisible, Math.Max(0, _workspace.AreaWidth - MinVisible));
        // Unlike X, Y stops at 0, so the top edge never goes above the area.
        Y = Math.Clamp(Y + dy, 0, Math.Max(0, _workspace.AreaHeight - MinVisible));
    }

    public void ResizeBy(string dir, double dx, double dy)
    {
        if (IsMaximized) return;

        // dir is a compass string such as "NE" or "SW", and each letter is applied on its own.
        if (dir.Contains('E'))
            Width = Math.Max(MinWidth, Width + dx);
        if (dir.Contains('S'))
            Height = Math.Max(MinHeight, Height + dy);
        if (dir.Contains('W'))
        {
            // Dragging the west edge left gives a negative dx, which grows the width. X then moves
            // by the actual width change so the right edge stays put. For example, Width 400 and
            // dx -50 give newWidth 450 and X - 50. If MinWidth clamps the width, X moves only by
            // the allowed amount.
            var newWidth = Math.Max(MinWidth, Width - dx);
            X += Width - newWidth;
            Width = newWidth;
        }
        if (dir.Contains('N'))
        {
            var newHeight = Math.Max(MinHeight, Height - dy);
            Y += Height - newHeight;
            Height = newHeight;
        }
    }

    public void SaveRect()
    {
        var (savedX, savedY, savedW, savedH) = (X, Y, Width, Height);
        _restoreX = savedX;
        _restoreY = savedY;
        _restoreWidth = savedW;
        _restoreHeight = savedH;
    }

    public void RestoreSavedRect()
    {
        X = _restoreX;
        Y = _restoreY;
        Width = _restoreWidth;
        Height = _restoreHeight;
    }

    [RelayCommand]
    private void Maximize() => _workspace.ToggleMaximize(this);

    [RelayCommand]
    private void Close() => _workspace.ClosePanel(this);

    [RelayCommand]
    private void BringToFront() => _workspace.BringToFront(this);

    [RelayCommand]
    private void RestoreDefault() => _workspace.RestorePanelToDefault(this);
}
