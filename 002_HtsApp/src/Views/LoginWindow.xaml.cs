/*
 * Login window whose data context is the supplied LoginViewModel; its title comes from the
 * branding name, and typed passwords reach the view model through the change handler.
 */
using System.Windows;
using Hts.App.Services;
using Hts.App.ViewModels;

namespace Hts.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        Title = $"{Branding.Name} 로그인";     // 작업 표시줄에 보이는 창 이름
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public LoginViewModel ViewModel { get; }

    // PasswordBox는 바인딩이 안 되므로 코드비하인드로 동기화
    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
}
