/*
 * A WPF dialog for take-profit and stop-loss that accepts each value in one of four input modes:
 * won amount, ticks, price or percent. Every mode is converted to a whole-won distance from the
 * average price. Mode switches and text edits refresh a preview line per box showing the converted
 * amount, the tick count and the trigger price. Preset buttons are rebuilt for the current mode
 * and only fill the boxes. Confirming runs both boxes through TryRead and stores ProfitAmount,
 * LossAmount and Confirmed for the caller, and removing sets Removed and Confirmed. Without a
 * won-per-tick value or a positive tick size, only amount mode stays usable.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hts.App.Services;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace Hts.App.Views;

/// <summary>손익 보호 OCO 설정 다이얼로그.</summary>
public partial class StopOrderDialogWindow : Window
{
    /// <summary>
    /// Read-only inputs used by every conversion below: side, average and current price, tick size,
    /// won per tick and initial values.
    /// </summary>
    private readonly StopOrderDialogParams _params;

    /// <summary>익절 금액(원) (0이면 미설정).</summary>
    public decimal ProfitAmount { get; private set; }
    /// <summary>손절 금액(원) (0이면 미설정).</summary>
    public decimal LossAmount { get; private set; }
    /// <summary>등록된 손익절 주문 삭제.</summary>
    public bool Removed { get; private set; }
    /// <summary>설정 또는 삭제가 확정되었는지.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>입력 방식.</summary>
    private enum InputMode { Amount, Tick, Price, Percent }

    /// <summary>손익 보호 다이얼로그.</summary>
    public StopOrderDialogWindow(StopOrderDialogParams parameters)
    {
        InitializeComponent();
        _params = parameters;
        TargetText.Text = $"{parameters.StName} · {parameters.SideText} {parameters.Quantity:0.####}";
        InfoText.Text = $"평균가 {parameters.AvgPrice:#,##0.##}  ·  현재가 {parameters.CurrentPrice:#,##0.##}";
        // 환율·틱·호가단위가 하나라도 없으면 틱·가격·% 방식을 쓸 수 없으므로 원화만 허용한다.
        if (parameters.KrwPerTick is null || parameters.TickSize <= 0)
        {
            // Amount mode is left as the only usable mode, and presets and ratio buttons are
            // hidden because they need tick data.
            TickMode.IsEnabled = PriceMode.IsEnabled = PercentMode.IsEnabled = false;
            TickMode.ToolTip = PriceMode.ToolTip = PercentMode.ToolTip =
                "환율 정보가 없어 이 입력 방식을 사용할 수 없습니다.";
            ProfitPresets.Visibility = LossPresets.Visibility = Visibility.Collapsed;
            RatioRow.Visibility = Visibility.Collapsed;
        }
        // Presets are built for whichever mode is checked when the XAML loads. The mode handler
        // skipped that earlier event because it fired before initialization finished.
        RebuildPresets();
        // Initial values are won amounts, so they are written with thousands separators. Zero or a
        // negative value leaves the box empty, which means unset.
        if (parameters.InitialProfit > 0)
        {
            ProfitBox.Text = parameters.InitialProfit.ToString("N0", CultureInfo.InvariantCulture);
        }
        if (parameters.InitialLoss > 0)
        {
            LossBox.Text = parameters.InitialLoss.ToString("N0", CultureInfo.InvariantCulture);
        }
        if (parameters.IsModify)
        {
            RemoveButton.Visibility = Visibility.Visible;
        }
        ProfitBox.Focus();
    }

    /// <summary>
    /// If none of the other three radio buttons is checked, the mode falls back to Amount.
    /// </summary>
    private InputMode Mode => TickMode.IsChecked == true ? InputMode.Tick
        : PriceMode.IsChecked == true ? InputMode.Price
        : PercentMode.IsChecked == true ? InputMode.Percent
        : InputMode.Amount;

    /// <summary>유리한 방향 (매수 +1, 매도 -1).</summary>
    private decimal FavorableDir => _params.IsBuy ? 1 : -1;

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent loads the XAML, before _params is
        // assigned, so they are ignored until then.
        if (!IsInitialized)
        {
            return;
        }
        RebuildPresets();
        UpdateConversions();
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }
        UpdateConversions();
    }

    /// <summary>입력값이 예상 체결가로 바뀌는 결과를 표시한다.</summary>
    private void UpdateConversions()
    {
        var (profitConv, profitTrigger) = ConversionText(ProfitBox, isProfit: true);
        ProfitConv.Text = profitConv;
        ProfitTrigger.Text = profitTrigger;
        var (lossConv, lossTrigger) = ConversionText(LossBox, isProfit: false);
        LossConv.Text = lossConv;
        LossTrigger.Text = lossTrigger;
    }

    /// <summary>
    /// Returns the preview text and the trigger text, or two empty strings when the input is not a
    /// positive number or there is no positive won-per-tick value.
    /// </summary>
    private (string Conv, string Trigger) ConversionText(TextBox box, bool isProfit)
    {
        if (!TryParse(box.Text, out var value) || value <= 0 || _params.KrwPerTick is not { } perTick || perTick <= 0)
        {
            return (string.Empty, string.Empty);
        }

        if (Mode == InputMode.Amount)
        {
            // Amount mode rounds to the nearest whole tick. With 12,500 won per tick, 30,000 is
            // 2.4 ticks, which rounds to 2 and shows an actual amount of 25,000. An input of 5,000
            // is 0.4 ticks, rounds to 0 and gets the one-tick prompt.
            var actualTicks = value / perTick;
            var ticks = Math.Round(actualTicks, 0, MidpointRounding.AwayFromZero);
            if (ticks < 1)
            {
                return ($"1틱({perTick:N0}원) 이상 입력하세요.", string.Empty);
            }
            // The actual amount is shown only when rounding changed the tick count.
            var actual = Math.Abs(ticks - actualTicks) >= 0.0001m ? $" · 실제 {ticks * perTick:N0}원" : string.Empty;
            return ($"= {ticks:0.##}틱{actual}", $"→ {TriggerFromTicks(ticks, isProfit):#,##0.##}");
        }

        var trigger = TriggerPrice(value, isProfit, perTick);
        if (trigger is null)
        {
            return (string.Empty, string.Empty);
        }
        // Other modes turn the trigger back into ticks and won without rounding, so tick and price
        // input can show fractional ticks.
        var ticksFromAvg = Math.Abs(trigger.Value - _params.AvgPrice) / _params.TickSize;
        var conv = $"≈ {ticksFromAvg * perTick:N0}원 · {ticksFromAvg:0.##}틱";
        if (!DirectionOk(value, isProfit))
        {
            conv += "   ※ 방향 확인";
        }
        return (conv, $"→ {trigger.Value:#,##0.##}");
    }

    /// <summary>
    /// The price moves up for profit on a buy or loss on a sell. With average 100, tick 0.5 and 4
    /// ticks, a buy profit gives 102 and a sell profit gives 98.
    /// </summary>
    private decimal TriggerFromTicks(decimal ticks, bool isProfit) => _params.AvgPrice + (_params.IsBuy == isProfit ? 1 : -1) * ticks * _params.TickSize;

    /// <summary>
    /// Rounds to the nearest tick multiple, with midpoints away from zero. With tick 0.25, 100.13
    /// becomes 100.25.
    /// </summary>
    private decimal SnapToTick(decimal price)
    {
        if (_params.TickSize <= 0)
        {
            return price;
        }
        return Math.Round(price / _params.TickSize, 0, MidpointRounding.AwayFromZero) * _params.TickSize;
    }

    /// <summary>
    /// Counts the decimal places of the tick size, capped at 8: 0.25 gives 2 and 5 gives 0.
    /// FmtPrice uses this count.
    /// </summary>
    private int TickDecimals
    {
        get
        {
            var tick = Math.Abs(_params.TickSize);
            var decimals = 0;
            while (tick != Math.Floor(tick) && decimals < 8)
            {
                tick *= 10;
                decimals++;
            }
            return decimals;
        }
    }

    /// <summary>입력값으로 계산한 트리거 가격 (계산 불가면 null).</summary>
    private decimal? TriggerPrice(decimal value, bool isProfit, decimal perTick)
    {
        // The sign matches TriggerFromTicks. Amount mode keeps fractional ticks here, and percent
        // uses the average price, so a 2% loss on a buy at 50,000 gives 49,000.
        var dir = _params.IsBuy == isProfit ? 1m : -1m;
        return Mode switch
        {
            InputMode.Amount => _params.AvgPrice + dir * (value / perTick) * _params.TickSize,
            InputMode.Tick => _params.AvgPrice + dir * value * _params.TickSize,
            InputMode.Price => value,
            InputMode.Percent => _params.AvgPrice * (1 + dir * value / 100m),
            _ => null,
        };
    }

    /// <summary>가격 입력의 방향이 맞는지 (익절은 유리한 방향, 손절은 불리한 방향).</summary>
    private bool DirectionOk(decimal value, bool isProfit)
    {
        if (Mode != InputMode.Price)
        {
            return true;
        }
        // For a sell, FavorableDir is -1, so a profit price must be below the average and a loss
        // price above it.
        var favorable = (value - _params.AvgPrice) * FavorableDir;
        return isProfit ? favorable > 0 : favorable < 0;
    }

    /// <summary>
    /// Each tag has the form "kind:value" and is parsed by ApplyPreset. Price mode offers tick
    /// offsets from the average plus the average and current prices.
    /// </summary>
    private (string Label, string Tag)[] PresetsFor(InputMode mode) => mode switch
    {
        InputMode.Amount => AmountPresets(),
        InputMode.Tick => [("5", "tick:5"), ("10", "tick:10"), ("20", "tick:20"), ("50", "tick:50")],
        InputMode.Percent => [("1%", "pct:1"), ("2%", "pct:2"), ("3%", "pct:3"), ("5%", "pct:5")],
        _ => [("5틱", "pxtick:5"), ("10틱", "pxtick:10"), ("20틱", "pxtick:20"), ("평균가", "avg"), ("현재가", "cur")],
    };

    private (string Label, string Tag)[] AmountPresets()
    {
        decimal[] definitions = [50000m, 100000m, 300000m, 500000m];
        // This is true when the value is null or not positive, and then the fixed amounts are
        // offered unrounded.
        if (_params.KrwPerTick is not > 0)
        {
            return [("5만", "amt:50000"), ("10만", "amt:100000"), ("30만", "amt:300000"), ("50만", "amt:500000")];
        }
        var perTick = _params.KrwPerTick.Value;
        var result = new List<(string, string)>();
        foreach (var amount in definitions)
        {
            // Each amount is snapped to at least one whole tick. With 200,000 won per tick, 50,000
            // and 100,000 both become 200,000.
            var actual = Math.Round(Math.Max(1m, Math.Round(amount / perTick, 0, MidpointRounding.AwayFromZero)) * perTick);
            var tag = "amt:" + actual.ToString(CultureInfo.InvariantCulture);
            // Amounts that snap to the same value produce one button instead of duplicates.
            if (!result.Any(item => item.Item2 == tag))
            {
                result.Add((actual.ToString("N0", CultureInfo.InvariantCulture), tag));
            }
        }
        return [.. result];
    }

    /// <summary>
    /// One preset list yields a pair of buttons per entry, differing only in the target box and the
    /// profit flag.
    /// </summary>
    private void RebuildPresets()
    {
        ProfitPresets.Children.Clear();
        LossPresets.Children.Clear();
        foreach (var (label, tag) in PresetsFor(Mode))
        {
            ProfitPresets.Children.Add(MakePresetButton(ProfitBox, label, tag, isProfit: true));
            LossPresets.Children.Add(MakePresetButton(LossBox, label, tag, isProfit: false));
        }
    }

    private Button MakePresetButton(TextBox box, string label, string tag, bool isProfit)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("SmallButton"),
            FontSize = 11,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 4, 0),
        };
        button.Click += (_, _) => ApplyPreset(box, tag, isProfit);
        return button;
    }

    /// <summary>프리셋을 입력칸에 채운다 (표시만, 설정은 확인 후).</summary>
    private void ApplyPreset(TextBox box, string tag, bool isProfit)
    {
        // The sign used by "pxtick" is positive for profit on a buy or loss on a sell. Amount
        // values are reformatted with separators, and tick and percent values are inserted as
        // written.
        var favorable = _params.IsBuy == isProfit ? 1m : -1m;
        var parts = tag.Split(':');
        switch (parts[0])
        {
            case "amt":
                box.Text = decimal.Parse(parts[1], CultureInfo.InvariantCulture).ToString("N0", CultureInfo.InvariantCulture);
                break;
            case "tick":
            case "pct":
                box.Text = parts[1];
                break;
            case "pxtick":
                box.Text = FmtPrice(_params.AvgPrice + favorable * decimal.Parse(parts[1], CultureInfo.InvariantCulture) * _params.TickSize);
                break;
            case "avg":
                box.Text = FmtPrice(_params.AvgPrice);
                break;
            case "cur":
                box.Text = FmtPrice(_params.CurrentPrice);
                break;
        }
        box.CaretIndex = box.Text.Length;
        box.Focus();
    }

    /// <summary>
    /// Fills the profit box with the ratio times the loss distance, expressed in the current mode.
    /// </summary>
    private void OnRatioPreset(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must be a string in invariant number format, otherwise the click does
        // nothing.
        if (sender is not FrameworkElement { Tag: string tag }
            || !decimal.TryParse(tag, NumberStyles.Number, CultureInfo.InvariantCulture, out var ratio))
        {
            return;
        }
        // The loss goes through TryRead, so it is already in won whatever the mode. The
        // won-per-tick value must be positive because it is the divisor below.
        if (!TryRead(LossBox, isProfit: false, out var lossAmount) || lossAmount <= 0 || _params.KrwPerTick is not { } perTick || perTick <= 0)
        {
            ErrorText.Text = "손절 값을 먼저 올바르게 입력하세요.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        ErrorText.Visibility = Visibility.Collapsed;

        // With a loss of 100,000, ratio 2 and 12,500 per tick, this gives 16 ticks. That is
        // written as 200,000 in amount mode, 16 in tick mode, or the average plus 16 ticks in
        // price mode.
        var profitTicks = lossAmount * ratio / perTick;
        ProfitBox.Text = Mode switch
        {
            InputMode.Amount => (Math.Round(profitTicks, 0, MidpointRounding.AwayFromZero) * perTick).ToString("N0", CultureInfo.InvariantCulture),
            InputMode.Tick => profitTicks.ToString("0.##", CultureInfo.InvariantCulture),
            InputMode.Percent => (profitTicks * _params.TickSize / _params.AvgPrice * 100).ToString("0.##", CultureInfo.InvariantCulture),
            _ => FmtPrice(_params.AvgPrice + FavorableDir * profitTicks * _params.TickSize),
        };
        ProfitBox.CaretIndex = ProfitBox.Text.Length;
        ProfitBox.Focus();
    }

    /// <summary>
    /// Snaps to the tick grid and keeps only as many decimals as the tick size has. With tick 0.25,
    /// 100.5 is written as "100.5".
    /// </summary>
    private string FmtPrice(decimal price) => SnapToTick(price).ToString("0." + new string('#', TickDecimals), CultureInfo.InvariantCulture);

    /// <summary>가격 입력 포커스 이탈 시 원화 금액을 1틱 단위로 반올림.</summary>
    private void OnBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // Only amount mode is normalized. With 12,500 per tick, 30,000 becomes 25,000. Values
        // under half a tick keep their number and are only reformatted.
        if (Mode != InputMode.Amount || sender is not TextBox box)
        {
            return;
        }
        if (TryParse(box.Text, out var value) && value > 0)
        {
            if (_params.KrwPerTick is { } perTick && perTick > 0)
            {
                var ticks = Math.Round(value / perTick, 0, MidpointRounding.AwayFromZero);
                if (ticks >= 1)
                {
                    value = Math.Round(ticks * perTick);
                }
            }
            box.Text = value.ToString("N0", CultureInfo.InvariantCulture);
        }
    }

    private void OnBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter in any box other than the profit box confirms. Marking the event handled stops
        // further handling of that key.
        if (ReferenceEquals(sender, ProfitBox))
        {
            LossBox.Focus();  // 익절칸 Enter는 손절칸으로 이동
        }
        else
        {
            OnConfirm(this, e);  // 손절칸 Enter는 확인
        }
        e.Handled = true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Both boxes must read without error. An empty box reads as 0, meaning unset. The loss box
        // is not read when the profit box fails.
        if (!TryRead(ProfitBox, true, out var profit) || !TryRead(LossBox, false, out var loss))
        {
            ErrorText.Text = Mode == InputMode.Price
                ? "가격을 확인하세요. 익절가는 평균가보다 유리한 방향, 손절가는 불리한 방향이어야 합니다."
                : "입력한 값은 0보다 큰 숫자여야 합니다. 비워 두면 미설정입니다.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // At least one side must be positive. The caller reads the amounts only after Confirmed is
        // set.
        if (profit <= 0 && loss <= 0)
        {
            ErrorText.Text = "익절 또는 손절 중 하나 이상 입력하세요.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        ProfitAmount = profit;
        LossAmount = loss;
        Confirmed = true;
        Close();
    }

    /// <summary>입력칸을 읽어 원화 손익 금액으로 변환한다. 비어 있으면 0(미설정), 오류면 false.</summary>
    private bool TryRead(TextBox box, bool isProfit, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            return true;
        }
        if (!TryParse(box.Text, out var value) || value <= 0)
        {
            return false;
        }
        // Without a KRW-per-tick value or a tick size only amount mode is offered, and the amount
        // is kept as typed, rounded to a whole won.
        if (_params.KrwPerTick is not { } perTick || _params.TickSize <= 0)
        {
            // The amount is rounded to whole won, so an input below 0.5 rounds to 0 and is
            // rejected.
            amount = Math.Round(value);
            return amount > 0;
        }
        if (perTick <= 0)
        {
            return false;
        }
        // Only price mode can point the wrong way. In other modes the sign comes from the formula.
        if (Mode == InputMode.Price && !DirectionOk(value, isProfit))
        {
            return false;
        }
        var trigger = TriggerPrice(value, isProfit, perTick);
        if (trigger is null)
        {
            return false;
        }
        // Amount and percent triggers are snapped to the tick grid. Tick input and typed prices
        // keep their exact distance.
        if (Mode is InputMode.Amount or InputMode.Percent)
        {
            trigger = SnapToTick(trigger.Value);
        }
        var ticks = Math.Abs(trigger.Value - _params.AvgPrice) / _params.TickSize;
        // With the average price on the grid, 30,000 won at 12,500 per tick snaps to 2 ticks and
        // is stored as 25,000.
        amount = Math.Round(ticks * perTick);
        return amount > 0;
    }

    /// <summary>
    /// NumberStyles.Number accepts thousands separators, so text such as "50,000" parses with the
    /// invariant culture.
    /// </summary>
    private static bool TryParse(string text, out decimal value) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Removal counts as confirmed while both amounts stay 0.
        Removed = true;
        Confirmed = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape closes without setting Confirmed, the same as cancel.
            Close();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>검증용 자동 입력: 입력 방식과 익절·손절 값을 채운다.</summary>
    public void FillForProbe(string mode, string profit, string loss)
    {
        // Every radio button is set, so an unknown mode string leaves all of them unchecked, and
        // Mode then reads as Amount.
        TickMode.IsChecked = mode == "tick";
        PriceMode.IsChecked = mode == "price";
        PercentMode.IsChecked = mode == "percent";
        AmountMode.IsChecked = mode == "amount";
        ProfitBox.Text = profit;
        LossBox.Text = loss;
    }

    /// <summary>프리셋 비율버튼과 같은 경로로 비율을 적용하고 익절칸 값을 돌려준다.</summary>
    public string ApplyRatioForProbe(string ratio)
    {
        // A Button with the ratio as its Tag passes the same sender check as a real ratio button.
        // If the loss box is invalid, the error text is shown and the profit text comes back
        // unchanged.
        var fake = new Button { Tag = ratio };
        OnRatioPreset(fake, new RoutedEventArgs());
        return ProfitBox.Text;
    }
}
