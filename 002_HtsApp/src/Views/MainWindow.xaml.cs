/*
 * Main application shell: it wires the main view model and toast service into the window, draws
 * its own caption buttons, and routes function keys to the order hotkey bus. It forwards workspace
 * size changes, panel clicks and resize-thumb drags to the view models, opens the settings dialog
 * modally, and runs a guarded check, download and restart flow for updates. Closing this window
 * also closes every detached panel window.
 */
using System.Windows;
using Velopack;
using global::ScottPlot.WPF;
using Hts.App.Controls;
using Hts.App.Services;
using Hts.App.ViewModels;
using Hts.Core.Models;

namespace Hts.App.Views;

public partial class MainWindow : Window
{
    /// <summary>F10/F11 주문 요청, F12 정정/취소 탭 단축키 전달.</summary>
    private readonly OrderHotkeyBus _hotkeyBus;
    private readonly AppUpdateService _updateService;
    private readonly SettingsViewModel _settingsViewModel;
    /// <summary>
    /// Set while an update check is in flight, so repeated clicks during the awaits return at once
    /// instead of starting a second flow.
    /// </summary>
    private bool _updateCheckRunning;

    public MainWindow(MainViewModel viewModel, OrderHotkeyBus hotkeyBus, AppUpdateService updateService,
        ToastService toastService, SettingsViewModel settingsViewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _hotkeyBus = hotkeyBus;
        _updateService = updateService;
        _settingsViewModel = settingsViewModel;
        ToastHost.DataContext = toastService;
        // Keeps the maximize button glyph in step with the window state, including changes not
        // made through these buttons.
        StateChanged += (_, _) => CaptionMaxButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        // Detached panels are separate top-level windows, so they are closed together with the
        // main window.
        Closed += (_, _) => DetachedWindowManager.CloseAll();
    }

    // =====================================================================================
    // 커스텀 캡션 버튼 (최소화 / 최대화-복원 / 닫기)
    // =====================================================================================
    private void CaptionMinimize_Click(object sender, RoutedEventArgs e) =>
        SystemCommands.MinimizeWindow(this);

    private void CaptionMaximize_Click(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void CaptionClose_Click(object sender, RoutedEventArgs e) => Close();

    // =====================================================================================
    // 설정 창 / 업데이트 확인
    // =====================================================================================
    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks this handler until the settings window closes; Owner keeps it above
        // this window.
        new SettingsWindow(_settingsViewModel) { Owner = this }.ShowDialog();
    }

    private async void UpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_updateCheckRunning) return;
        if (!_updateService.IsAvailable)
        {
            MessageBox.Show(this, "설치된 버전이 아니어서 자동 업데이트를 사용할 수 없습니다.",
                "업데이트 확인", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _updateCheckRunning = true;
        var progressWindow = new UpdateProgressWindow { Owner = this };
        progressWindow.Show();
        try
        {
            progressWindow.SetStatus("업데이트 확인 중…");

            // 서버 응답이 지연되어도 창이 멈추지 않도록 15초 후 타임아웃 처리한다.
            var checkTask = _updateService.CheckAsync();
            // WhenAny returns whichever task finishes first; the timeout does not cancel the
            // check, which keeps running in the background.
            var done = await Task.WhenAny(checkTask, Task.Delay(TimeSpan.FromSeconds(15)));
            if (done != checkTask)
                throw new TimeoutException("서버 응답이 없습니다.");

            // Awaiting the finished task yields its result or rethrows its exception into the
            // catch below.
            var info = await checkTask;
            // A null result means there is no newer release, so the user is told the app is
            // current.
            if (info is null)
            {
                progressWindow.Close();
                MessageBox.Show(this, "최신 버전입니다.", "업데이트 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            progressWindow.SetStatus($"새 버전 {info.TargetFullRelease.Version} 다운로드 중…");
            // Progress<int> is created on the UI thread, so each reported percentage is posted
            // back there before SetProgress updates the window.
            await _updateService.DownloadAsync(info, new Progress<int>(progressWindow.SetProgress));
            progressWindow.Close();

            var answer = MessageBox.Show(this,
                $"새 버전 {info.TargetFullRelease.Version} 다운로드가 완료되었습니다.\n지금 재시작하여 업데이트를 적용하시겠습니까?",
                "업데이트 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                _updateService.ApplyAndRestart(info);
        }
        catch (Exception ex)
        {
            progressWindow.Close();
            MessageBox.Show(this, "업데이트 확인에 실패했습니다: " + ex.Message,
                "업데이트 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _updateCheckRunning = false;
            // 어떤 경로로 끝나더라도 진행 창이 남지 않도록 한 번 더 닫는다.
            if (progressWindow.IsVisible) progressWindow.Close();
        }
    }

    /// <summary>F10/F11/F12 단축키 — 포커스가 텍스트 입력창에 있으면 무시.</summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            return;
        // Windows treats F10 as a system key, so WPF reports it as Key.System with the real key in
        // SystemKey; reading SystemKey lets F10 be matched.
        switch (e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key)
        {
            case System.Windows.Input.Key.F10:
                // F10 buys; F11 sells.
                _hotkeyBus.RequestOrder(isBuy: true);
                // Marking the event handled stops the key from travelling on to the focused
                // element.
                e.Handled = true;
                break;
            case System.Windows.Input.Key.F11:
                _hotkeyBus.RequestOrder(isBuy: false);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.F12:
                _hotkeyBus.RequestAmendCancelTab();
                e.Handled = true;
                break;
        }
    }

    private void WorkspaceArea_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (DataContext is MainViewModel main)
        {
            // Passes the rendered size of the workspace area to the workspace view model on every
            // size change.
            main.Workspace.SetAreaSize(WorkspaceArea.ActualWidth, WorkspaceArea.ActualHeight);
        }
    }

    private void Panel_BringToFront(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FloatingPanelViewModel panel)
        {
            // Any mouse press on a panel raises it; the DataContext check skips elements not bound
            // to a panel.
            panel.BringToFrontCommand.Execute(null);
        }
    }

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FloatingPanelViewModel panel)
            return;
        // The thumb's Tag names the edge being dragged; a missing Tag becomes an empty string,
        // which ResizeBy receives as is.
        var edge = (sender as System.Windows.Controls.Primitives.Thumb)?.Tag as string ?? string.Empty;
        panel.ResizeBy(edge, e.HorizontalChange, e.VerticalChange);
    }
}
