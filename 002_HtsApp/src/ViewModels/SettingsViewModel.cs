/*
 * Backs a settings dialog in which notification toggles are read from and written to an
 * ISettingsSource, while quantity presets and the font level are kept locally through
 * UiSettingsService. LoadAsync must succeed before SaveAsync will send anything, because SaveAsync
 * needs the UserSettings kept in _current and restores it on failure. A successful save also
 * pushes the saved values into TradeSettingsService. Password changes are checked locally before
 * the source is called, and each area reports through its own message and brush pair.
 */
using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.ViewModels;

/// <summary>설정 화면 ViewModel — 서버 설정 load/save + 비밀번호 변경 명령.</summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>설정 로드·저장에 쓰는 소스 추상화.</summary>
    private readonly ISettingsSource _source;

    /// <summary>저장 성공 시 거래설정 캐시를 동기화할 서비스.</summary>
    private readonly TradeSettingsService _tradeSettings;

    /// <summary>수량 프리셋·글꼴 크기 설정 관리(서버가 아닌 로컬 관리).</summary>
    private readonly UiSettingsService _uiSettings;

    /// <summary>마지막으로 성공한 load 결과 — save 실패 시 되돌리기에 재사용.</summary>
    private UserSettings? _current;

    public SettingsViewModel(
        ISettingsSource source,
        TradeSettingsService tradeSettings,
        UiSettingsService uiSettings)
    {
        _source = source;
        _tradeSettings = tradeSettings;
        _uiSettings = uiSettings;
        // Presets are filled here rather than in LoadAsync, so the preset boxes show values even
        // when the server load fails.
        LoadPresetsToBoxes();
    }

    /// <summary>현재 프리셋 값을 textbox 문자열로 불러온다.</summary>
    private void LoadPresetsToBoxes()
    {
        // Indexes 0 through 4 directly, so QuantityPresets must hold at least five values; any
        // beyond the fifth are not shown.
        var presets = _uiSettings.QuantityPresets;
        QuantityPreset1 = presets[0].ToString();
        QuantityPreset2 = presets[1].ToString();
        QuantityPreset3 = presets[2].ToString();
        QuantityPreset4 = presets[3].ToString();
        QuantityPreset5 = presets[4].ToString();
    }

    /// <summary>프리셋 5개를 한 번에 검증해 저장한다(하나라도 잘못되면 전부 거부).</summary>
    [RelayCommand]
    private void ApplyQuantityPresets()
    {
        var raw = new[] { QuantityPreset1, QuantityPreset2, QuantityPreset3, QuantityPreset4, QuantityPreset5 };
        var parsed = new int[raw.Length];
        // Every box is parsed before anything is saved. For "10", "abc", … the loop stops at index
        // 1 and nothing is stored. "0" and "-3" are rejected by the v < 1 check.
        for (var i = 0; i < raw.Length; i++)
        {
            // int.TryParse with default styles also accepts surrounding whitespace, so " 5 "
            // becomes 5.
            if (!int.TryParse(raw[i], out var v) || v < 1)
            {
                PresetMessage = "프리셋은 1 이상의 정수로 입력해 주세요.";
                PresetMessageBrush = UiBrushes.Down;
                return;
            }

            parsed[i] = v;
        }

        // Only file-access errors become a preset message; any other exception from
        // SetQuantityPresets propagates out of the command.
        try
        {
            _uiSettings.SetQuantityPresets(parsed);
            PresetMessage = "수량 프리셋을 적용했습니다.";
            PresetMessageBrush = UiBrushes.Connected;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PresetMessage = $"프리셋 저장 실패: {ex.Message}";
            PresetMessageBrush = UiBrushes.Down;
        }
    }

    /// <summary>현재 글꼴 단계 — 버튼 배경 강조(SelectedAccent) 바인딩용.</summary>
    public UiFontLevel FontLevel => _uiSettings.FontLevel;

    /// <summary>글꼴 단계 버튼 구현 — 선택한 단계를 저장하고 강조 갱신.</summary>
    [RelayCommand]
    private void SelectFontLevel(UiFontLevel level)
    {
        // Choosing the level that is already active skips both the write and the change
        // notification.
        if (level == _uiSettings.FontLevel)
        {
            return;
        }

        try
        {
            _uiSettings.SetLevel(level);
            // FontLevel is computed from _uiSettings and has no backing field, so bindings are
            // told about the change by hand, and only after SetLevel returned without throwing.
            OnPropertyChanged(nameof(FontLevel));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Font errors use the server-settings StatusMessage, not PresetMessage.
            SetStatus($"글꼴 크기 저장 실패: {ex.Message}", succeeded: false);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var settings = await _source.GetSettingsAsync();
            // _current is stored before the toggles are updated, so SaveAsync and the rollback
            // both use exactly what the server returned.
            _current = settings;
            ApplyToToggles(settings);
            // Clears the text but leaves StatusBrush as it was.
            StatusMessage = string.Empty;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // 다이얼로그 자체는 열어 둔다 — 재시도 가능한 카드에 메시지만 알린다.
            _current = null;
            SetStatus($"설정을 불러오지 못했습니다: {ex.Message}", succeeded: false);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Without a successful load there is no state to roll back to, so no request is sent.
        if (_current is null)
        {
            SetStatus("설정을 불러오지 못한 상태입니다. 창을 닫았다가 다시 열어 주세요.", succeeded: false);
            return;
        }

        // The candidate is built from the current toggle states. UserSettings members not listed
        // here keep their initializer defaults.
        var candidate = new UserSettings
        {
            OrderConfirmBuy = OrderConfirmBuy,
            OrderConfirmSell = OrderConfirmSell,
            OrderConfirmModify = OrderConfirmModify,
            OrderConfirmCancel = OrderConfirmCancel,
            OrderFilledBuy = OrderFilledBuy,
            OrderFilledSell = OrderFilledSell,
            OrderRejected = OrderRejected,
            DepositWithdrawal = DepositWithdrawal,
            AutoOv = AutoOv,
        };

        try
        {
            await _source.UpdateSettingsAsync(candidate);
            // _current moves to the saved values only after the server accepts them, so a later
            // failed save reverts to the last saved state rather than the first load.
            _current = candidate;

            // 저장 성공 → 거래설정 캐시를 저장한 OV 자동입력 값으로 갱신.
            _tradeSettings.ApplySettings(candidate);
            SetStatus("설정을 저장했습니다.", succeeded: true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // _current is non-null here because of the guard at the top of the method.
            ApplyToToggles(_current); // 실패 시 원래 값으로 되돌린다
            SetStatus($"설정 저장 실패: {ex.Message}", succeeded: false);
        }
    }

    /// <summary>비밀번호 변경 입력을 검증하고 서버에 변경을 요청한다.</summary>
    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, string confirmPassword)
    {
        // Whitespace-only input counts as empty. confirmPassword is not checked here; a blank
        // confirmation fails the equality check below.
        if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
        {
            SetPasswordMessage("현재 비밀번호와 새 비밀번호를 모두 입력해 주세요.", succeeded: false);
            return false;
        }

        // Length counts UTF-16 chars, so "abc12" (5) is rejected and "abc123" (6) passes.
        if (newPassword.Length < 6)
        {
            SetPasswordMessage("새 비밀번호는 6자 이상이어야 합니다.", succeeded: false);
            return false;
        }

        // An ordinal, case-sensitive comparison: "Secret1" and "secret1" do not match.
        if (newPassword != confirmPassword)
        {
            SetPasswordMessage("새 비밀번호가 서로 일치하지 않습니다.", succeeded: false);
            return false;
        }

        try
        {
            // The return value lets the caller know whether the server accepted the change.
            await _source.ChangePasswordAsync(currentPassword, newPassword);
            SetPasswordMessage("비밀번호가 변경되었습니다.", succeeded: true);
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetPasswordMessage($"변경 실패: {ex.Message}", succeeded: false);
            return false;
        }
    }

    /// <summary>
    /// Sets all nine observable toggles, and each one raises its own change notification.
    /// </summary>
    private void ApplyToToggles(UserSettings settings)
    {
        OrderConfirmBuy = settings.OrderConfirmBuy;
        OrderConfirmSell = settings.OrderConfirmSell;
        OrderConfirmModify = settings.OrderConfirmModify;
        OrderConfirmCancel = settings.OrderConfirmCancel;
        OrderFilledBuy = settings.OrderFilledBuy;
        OrderFilledSell = settings.OrderFilledSell;
        OrderRejected = settings.OrderRejected;
        DepositWithdrawal = settings.DepositWithdrawal;
        AutoOv = settings.AutoOv;
    }

    /// <summary>
    /// Success shows the Connected brush and failure shows the Down brush. PasswordMessage and
    /// PresetMessage follow the same rule.
    /// </summary>
    private void SetStatus(string message, bool succeeded)
    {
        StatusMessage = message;
        StatusBrush = succeeded ? UiBrushes.Connected : UiBrushes.Down;
    }

    private void SetPasswordMessage(string message, bool succeeded)
    {
        PasswordMessage = message;
        PasswordMessageBrush = succeeded ? UiBrushes.Connected : UiBrushes.Down;
    }

    // ── Bindings ──

    [ObservableProperty]
    private bool _orderConfirmBuy = true;

    /// <summary>
    /// Like the other toggles, this starts as true, and the true values stay on screen if LoadAsync
    /// fails.
    /// </summary>
    [ObservableProperty]
    private bool _orderConfirmSell = true;

    [ObservableProperty]
    private bool _orderConfirmModify = true;

    [ObservableProperty]
    private bool _orderConfirmCancel = true;

    [ObservableProperty]
    private bool _orderFilledBuy = true;

    [ObservableProperty]
    private bool _orderFilledSell = true;

    [ObservableProperty]
    private bool _orderRejected = true;

    [ObservableProperty]
    private bool _depositWithdrawal = true;

    [ObservableProperty]
    private bool _autoOv = true;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Neutral until the first status message sets success or failure.
    /// </summary>
    [ObservableProperty]
    private Brush _statusBrush = UiBrushes.Neutral;

    [ObservableProperty]
    private string _passwordMessage = string.Empty;

    [ObservableProperty]
    private Brush _passwordMessageBrush = UiBrushes.Neutral;

    /// <summary>수량 프리셋 textbox 5개(문자열 — 입력 도중 잘못된 값 방지). 적용 버튼으로 검증·저장.</summary>
    [ObservableProperty]
    private string _quantityPreset1 = string.Empty;

    /// <summary>
    /// Boxes 2 through 5 work like box 1: they hold free text until ApplyQuantityPresets parses
    /// them.
    /// </summary>
    [ObservableProperty]
    private string _quantityPreset2 = string.Empty;

    [ObservableProperty]
    private string _quantityPreset3 = string.Empty;

    [ObservableProperty]
    private string _quantityPreset4 = string.Empty;

    [ObservableProperty]
    private string _quantityPreset5 = string.Empty;

    /// <summary>프리셋 섹션의 상태 메시지(성공/실패).</summary>
    [ObservableProperty]
    private string _presetMessage = string.Empty;

    /// <summary>
    /// Set together with PresetMessage, only by ApplyQuantityPresets.
    /// </summary>
    [ObservableProperty]
    private Brush _presetMessageBrush = UiBrushes.Neutral;
}
