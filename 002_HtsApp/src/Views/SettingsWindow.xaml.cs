/*
 * Settings dialog for changing the password: it runs the view model's load command once shown,
 * hands the three password box values to the view model, and can be dragged by its title bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hts.App.ViewModels;

namespace Hts.App.Views;

/// <summary>PC 설정 창 — 비밀번호 변경</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Loading is tied to Loaded, so the command runs once the window is displayed rather than
        // while it is being built.
        Loaded += (_, _) => ((ICommand)_viewModel.LoadCommand).Execute(null);
    }

    private async void OnChangePassword(object sender, RoutedEventArgs e)
    {
        // PasswordBox는 MVVM 바인딩 불가라 각 필드를 코드비하인드에서 직접 읽어 넘긴다.
        var changed = await _viewModel.ChangePasswordAsync(
            CurrentPasswordBox.Password,
            NewPasswordBox.Password,
            ConfirmPasswordBox.Password);
        // Fields are cleared only on success, so after a failed attempt the typed values remain
        // for correction.
        if (changed)
        {
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
