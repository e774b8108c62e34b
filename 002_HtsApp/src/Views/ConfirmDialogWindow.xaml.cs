/*
 * Modal yes/no confirmation dialog that shows the given title and message, reports the choice
 * through DialogResult, and can be dragged by its title bar.
 */
using System.Windows;

namespace Hts.App.Views;

public partial class ConfirmDialogWindow : Window
{
    public ConfirmDialogWindow(string message, string title)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and hands this value back to the
    /// caller.
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
