/*
 * Each time the panel opens, this loads the overnight orders, the exchange rate quote and the user
 * settings. It fills the rows with fees from OvernightRow.FeeOf and keeps the settings. Toggling
 * AutoOv sends the whole settings object. The _loadingAutoOv flag lets code show a value without
 * sending it again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 오버나잇 패널 VM — 패널을 열 때마다 오버나잇 주문(예상 수수료 포함)과 자동 오버나잇 설정을 조회하고,
/// 설정을 바꾸면 바로 저장한다.
/// </summary>
public partial class OvernightPanelViewModel : ObservableObject, IPanelActivationAware
{
    private readonly IOvernightSource _source;
    private readonly IExchangeRateSource _exchangeRateSource;
    /// <summary>The last settings read; saving sends them whole, so nothing is saved before a load.</summary>
    private UserSettings? _settings;
    /// <summary>
    /// True only while SetAutoOvQuietly assigns AutoOv, so OnAutoOvChanged skips the save.
    /// </summary>
    private bool _loadingAutoOv;

    public ObservableCollection<OvernightRow> Orders { get; } = new();

    [ObservableProperty]
    private bool _autoOv;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public OvernightPanelViewModel(IOvernightSource source, IExchangeRateSource exchangeRateSource)
    {
        _source = source;
        _exchangeRateSource = exchangeRateSource;
    }

    /// <summary>
    /// Not awaited; the result shows in Orders and StatusMessage.
    /// </summary>
    public void OnPanelOpened() => _ = RefreshAsync();

    public void OnPanelClosed()
    {
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            var orders = await _source.GetOrdersAsync();
            var rate = await _exchangeRateSource.GetUsdRateAsync();
            var settings = await _source.GetSettingsAsync();

            // All three reads finish before anything changes, so a failed read leaves the previous
            // rows and settings as they were.
            Orders.Clear();
            foreach (var order in orders)
                Orders.Add(new OvernightRow { Order = order, Fee = OvernightRow.FeeOf(order, rate) });
            _settings = settings;
            SetAutoOvQuietly(settings.AutoOv);
            StatusMessage = Orders.Count == 0 ? "오버나잇 주문이 없습니다." : string.Empty;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            StatusMessage = $"오버나잇 조회 실패: {ex.Message}";
        }
    }

    partial void OnAutoOvChanged(bool value)
    {
        if (!_loadingAutoOv)
            _ = SaveAutoOvAsync(value);
    }

    private async Task SaveAutoOvAsync(bool value)
    {
        // With no settings loaded, the switch is flipped back and nothing is sent.
        if (_settings is null)
        {
            SetAutoOvQuietly(!value);
            StatusMessage = "설정을 불러오지 못한 상태입니다. 새로고침 후 다시 시도해 주세요.";
            return;
        }

        // The cached settings take the new value before sending, so the failure path must undo it
        // there as well.
        _settings.AutoOv = value;
        try
        {
            // On success, the status shows the text that the update call returns.
            StatusMessage = await _source.UpdateSettingsAsync(_settings);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // 저장 실패 시 서버에 있는 값으로 되돌린다
            _settings.AutoOv = !value;
            SetAutoOvQuietly(!value);
            StatusMessage = $"설정 저장 실패: {ex.Message}";
        }
    }

    /// <summary>Shows a value without saving it again.</summary>
    private void SetAutoOvQuietly(bool value)
    {
        // The generated setter calls OnAutoOvChanged synchronously, so the flag is still true when
        // that handler runs.
        _loadingAutoOv = true;
        AutoOv = value;
        _loadingAutoOv = false;
    }
}
