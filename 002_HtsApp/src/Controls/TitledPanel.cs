/*
 * Handles the header interactions of a panel whose DataContext is a FloatingPanelViewModel.
 * Dragging the header moves the panel by pointer offsets, double-clicking it restores the default
 * layout, and the buttons undock the panel or clone its chart. The clone button is shown only when
 * the inner view model implements ICloneableChartPanel, and it is rechecked whenever DataContext
 * changes. _moving and _lastDragPos are shared by the mouse handlers: a drag starts with mouse
 * capture on press and ends on release or on loss of capture.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Hts.App.ViewModels;

namespace Hts.App.Controls;

/// <summary>
/// 플로팅 패널 컨테이너. 패널 콘텐츠(<see cref="PanelContent"/>)를 감싸고
/// 창 분리 / 자유 드래그 / 차트 복제 인터랙션을 제공합니다.
/// </summary>
public partial class TitledPanel : System.Windows.Controls.UserControl, IComponentConnector
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitledPanel), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty NumberProperty =
        DependencyProperty.Register(nameof(Number), typeof(string), typeof(TitledPanel), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty PanelContentProperty =
        DependencyProperty.Register(nameof(PanelContent), typeof(object), typeof(TitledPanel), new PropertyMetadata(null));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public string Number
    {
        get => (string)GetValue(NumberProperty);
        set => SetValue(NumberProperty, value);
    }
    public object? PanelContent
    {
        get => GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }

    /// <summary>
    /// Press point in this panel's coordinates; each MouseMove passes its offset from this point to
    /// MoveBy, and it is not refreshed during the drag.
    /// </summary>
    private Point _lastDragPos;
    private bool _moving;

    public TitledPanel()
    {
        InitializeComponent();
        HeaderBar.MouseLeftButtonDown += OnHeaderMouseDown;
        HeaderBar.MouseLeftButtonUp += OnHeaderMouseUp;
        HeaderBar.MouseMove += OnHeaderMouseMove;
        // If capture is lost any other way, the drag ends so that later moves do not shift the
        // panel.
        HeaderBar.LostMouseCapture += (_, _) => _moving = false;
        DataContextChanged += (_, _) => UpdateCloneButton();
    }

    private void UpdateCloneButton()
    {
        var content = (DataContext as FloatingPanelViewModel)?.Panel.ViewModel;
        CloneChartButton.Visibility = content is ICloneableChartPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloneChart_Click(object sender, RoutedEventArgs e)
    {
        if ((DataContext as FloatingPanelViewModel)?.Panel.ViewModel is ICloneableChartPanel cloneable)
            cloneable.CloneChartCommand.Execute(null);
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not FloatingPanelViewModel fp) return;
        // The second click of a double-click cancels the drag begun by the first click, releases
        // capture and restores the default layout.
        if (e.ClickCount == 2)
        {
            _moving = false;
            HeaderBar.ReleaseMouseCapture();
            fp.RestoreDefaultCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // A maximized panel does not start a drag.
        if (fp.IsMaximized) return;
        _moving = true;
        _lastDragPos = e.GetPosition(this);
        // Capture keeps MouseMove and MouseUp arriving after the pointer leaves the header.
        HeaderBar.CaptureMouse();
        e.Handled = true;
    }

    private void OnHeaderMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_moving) return;
        _moving = false;
        HeaderBar.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void Undock_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is FloatingPanelViewModel fp)
            Views.DetachedWindowManager.Undock(fp, this);
    }

    private void OnHeaderMouseMove(object sender, MouseEventArgs e)
    {
        if (!_moving) return;
        if (DataContext is not FloatingPanelViewModel fp) return;

        var pos = e.GetPosition(this);
        // For example, pressing at (40,10) and moving to (55,8) calls MoveBy(15,-2).
        fp.MoveBy(pos.X - _lastDragPos.X, pos.Y - _lastDragPos.Y);
        e.Handled = true;
    }
}
