/*
 * Takes a user ID and password, logs in through the auth service, saves the response in the token
 * store and raises LoginSucceeded. IsBusy and IsUpdating together decide IsInputEnabled. Partial
 * change hooks raise the notifications for the computed properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.Core.Api;
using Hts.Core.Auth;

namespace Hts.App.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly ITokenStore _tokenStore;

    [ObservableProperty]
    private string _userId = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public bool IsInputEnabled => !IsBusy && !IsUpdating;

    [ObservableProperty]
    private bool _isUpdating;

    [ObservableProperty]
    private string? _updateStatus;

    /// <summary>
    /// -1 means the progress is unknown, and IsUpdateIndeterminate treats any negative value that
    /// way.
    /// </summary>
    [ObservableProperty]
    private int _updateProgressPercent = -1;

    public bool IsUpdateIndeterminate => UpdateProgressPercent < 0;

    public event EventHandler? LoginSucceeded;

    public LoginViewModel(AuthService authService, ITokenStore tokenStore)
    {
        _authService = authService;
        _tokenStore = tokenStore;
    }

    /// <summary>
    /// IsInputEnabled is computed, so its change has to be raised by hand whenever either flag
    /// changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsInputEnabled));

    partial void OnIsUpdatingChanged(bool value) => OnPropertyChanged(nameof(IsInputEnabled));

    partial void OnUpdateProgressPercentChanged(int value) => OnPropertyChanged(nameof(IsUpdateIndeterminate));

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Keeps a second login from starting while one is still awaiting.
        if (IsBusy) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var resp = await _authService.LoginAsync(UserId, Password);
            // The response is saved before the event fires, so the store already holds it when
            // handlers run.
            _tokenStore.Save(resp);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException)
        {
            ErrorMessage = "서버에 연결할 수 없습니다.";
        }
        finally
        {
            // Runs on every path, so input is re-enabled even after an exception.
            IsBusy = false;
        }
    }
}
