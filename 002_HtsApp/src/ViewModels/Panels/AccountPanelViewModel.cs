using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// Mock 계좌 화면. 상단 요약 카드는 예수금/증거금/평가손익/총자산,
/// 하단 탭 네 개(잔고·포지션 / 미체결 / 체결내역 / TP/SL내역)를 전환한다.
/// 주문 이벤트 허브의 알림이나 강제 재조회 요청을 받으면 계좌 스냅샷을 다시 조회한다.
/// </summary>
public partial class AccountPanelViewModel : ObservableObject
{
    // 계좌 스냅샷의 출처.
    private readonly IAccountDataSource _source;

    private readonly IOrderService _orderService;
    private readonly IConfirmDialogService _confirmDialog;
    private readonly IStopOrderDialogService _stopOrderDialog;
    private readonly IStockListProvider _stockListProvider;
    private readonly IExchangeRateSource _exchangeRateSource;
    private readonly PendingStopOrderService _pendingStops;
    private readonly ToastService _toast;
    // 안내 메시지 자동 해제용 토큰.
    private int _statusVersion;

    // 이벤트 허브·타이머 콜백을 UI 스레드로 되돌리기 위한 컨텍스트.
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    /// <summary>
    /// Tab names must match the literals in the IsXxxTab properties and the arguments passed to
    /// SelectTab. Any other string hides every tab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPositionsTab), nameof(IsPendingTab), nameof(IsTradesTab), nameof(IsStopLossTab))]
    public partial string SelectedTab { get; set; } = "잔고/포지션";

    public ObservableCollection<MockPendingOrder> PendingOrders => _source.PendingOrders;

    public IReadOnlyList<MockPosition> Positions => _source.Positions;

    public IReadOnlyList<MockTradeEntry> Trades => _source.Trades;

    public IReadOnlyList<MockStopLossEntry> StopLossHistory => _source.StopLossHistory;

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    public AccountPanelViewModel(
        IAccountDataSource source,
        IOrderService orderService,
        OrderEventBus orderEventBus,
        IConfirmDialogService confirmDialog,
        IStopOrderDialogService stopOrderDialog,
        IStockListProvider stockListProvider,
        IExchangeRateSource exchangeRateSource,
        PendingStopOrderService pendingStops,
        ToastService toastService)
    {
        _source = source;
        _orderService = orderService;
        _confirmDialog = confirmDialog;
        _stopOrderDialog = stopOrderDialog;
        _stockListProvider = stockListProvider;
        _exchangeRateSource = exchangeRateSource;
        _pendingStops = pendingStops;
        _toast = toastService;
        _source.SnapshotChanged += (_, _) => NotifySnapshotChanged();
        orderEventBus.Received += (_, _) => RequestRefresh();
        // 비로그인 후 재로그인에서도 사라진 미체결 표시가 갱신되도록 마지막 조회를 무시하고 강제 재조회를 수신한다.
        orderEventBus.RefreshRequested += (_, _) => RequestRefresh();

        // 첫 진입 시 최신 계좌 스냅샷을 가져온다.
        RefreshCommand.Execute(null);
    }

    private void RequestRefresh()
    {
        if (_uiContext is null)
        {
            RefreshCommand.Execute(null);
            return;
        }

        // Event hub notifications can arrive off the UI thread. Posting makes the refresh and its
        // property notifications run on the UI thread.
        _uiContext.Post(_ => RefreshCommand.Execute(null), null);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Only API and HTTP failures are turned into a status message. Other exceptions propagate
        // out of the command.
        try
        {
            await _source.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus($"계좌 조회 실패: {ex.Message}");
        }
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
        _toast.Info("계좌", message);

        // 마지막 안내가 사라지도록 5초 후 비운다. 새 안내가 들어오면 토큰이 바뀌어 예전 타이머 결과는 무시된다.
        int version = ++_statusVersion;
        // The continuation runs on the thread pool. StatusMessage is cleared through the UI
        // context, and the version check makes sure only the newest message is cleared.
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
        {
            if (_uiContext is null)
            {
                // Without a UI context, the property is cleared directly from the pool thread.
                if (version == _statusVersion)
                {
                    StatusMessage = string.Empty;
                }
                return;
            }

            _uiContext.Post(_ =>
            {
                if (version == _statusVersion)
                {
                    StatusMessage = string.Empty;
                }
            }, null);
        }, TaskScheduler.Default);
    }

    // 계좌 스냅샷이 갱신됐으니 스냅샷에 의존하는 속성들에 바뀌었다고 통지한다.
    private void NotifySnapshotChanged()
    {
        // Every snapshot-backed property must be listed here, or bindings to it will not update
        // after a refresh.
        OnPropertyChanged(nameof(Positions));
        OnPropertyChanged(nameof(Trades));
        OnPropertyChanged(nameof(StopLossHistory));
        OnPropertyChanged(nameof(Deposit));
        OnPropertyChanged(nameof(EvalProfitLoss));
        OnPropertyChanged(nameof(ReservedMargin));
        OnPropertyChanged(nameof(TotalAsset));
        OnPropertyChanged(nameof(EvalProfitBrush));
    }

    // 하단 탭 전환. 인자는 탭 이름이다.
    [RelayCommand]
    private void SelectTab(string tab) => SelectedTab = tab;

    [RelayCommand]
    private async Task CancelOrderAsync(MockPendingOrder order)
    {
        // An order without a code is only removed from the local collection. No server call is
        // made.
        if (order.OrderCode is null)
        {
            // 조회된 주문만 취소 대상이다(목 데이터가 있던 시절의 방어선).
            _source.PendingOrders.Remove(order);
            return;
        }

        try
        {
            var message = await _orderService.CancelAsync(order.OrderCode);
            SetStatus(message);

            // 취소된 주문의 예약 손절이 남아 고아로 도는 일을 없앤다.
            _pendingStops.CancelFor(order.StCode, order.IsBuy);

            await _source.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus(ex.Message);
        }
    }

    // 포지션 행의 청산 버튼. 확인 후 시장가로 전량 청산한다.
    // 진입 주문 코드가 없는 포지션은 청산할 수 없다.
    [RelayCommand]
    private async Task ClearPositionAsync(MockPosition position)
    {
        if (position.OrderCode is null)
        {
            SetStatus("청산할 진입 주문을 찾을 수 없습니다.");
            return;
        }

        // The confirm dialog blocks until the user answers. Declining makes no server call.
        bool confirmed = _confirmDialog.Confirm(
            $"{position.StName} {position.Quantity}계약 포지션을 청산하시겠습니까?\n현재가 기준 시장가로 전량 청산됩니다.",
            "포지션 청산");
        if (!confirmed)
        {
            return;
        }

        try
        {
            var message = await _orderService.ClearAsync(position.OrderCode);
            SetStatus(message);

            // The refresh runs only when the clear succeeds. On failure, the catch only reports
            // the message.
            await _source.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus(ex.Message);
        }
    }

    // 포지션 행의 TP/SL 버튼. 이미 설정된 예약 손절이 있으면 먼저 취소하고,
    // 제거가 아니면 새 값으로 다시 접수한다. 틱 환산은 종목 리스트와 환율에서 조회하고,
    // 조회에 실패하면 틱 금액 없이 다이얼로그를 연다.
    [RelayCommand]
    private async Task SetStopLossAsync(MockPosition position)
    {
        if (position.OrderCode is null)
        {
            SetStatus("TP/SL을 설정할 진입 주문을 찾을 수 없습니다.");
            return;
        }

        var tickInfo = await ResolveTickInfoAsync(position);
        // When tick info cannot be resolved, the dialog gets tick size 0 and a null tick value.
        // Both current TP/SL values start at 0.
        var input = await _stopOrderDialog.AskAsync(new StopOrderDialogParams(
            position.StName,
            position.SideText,
            position.IsBuy,
            position.Quantity,
            position.AvgPrice,
            position.CurrentPrice,
            position.ProfitLoss,
            tickInfo?.TickSize ?? 0m,
            tickInfo?.TickValue,
            position.HasStopLoss,
            0m,
            0m));
        if (input is null)
        {
            return;
        }

        try
        {
            // Cancelling comes before placing, so the server never holds two stop orders for the
            // same entry. A removal ends after this cancel.
            if (position.HasStopLoss)
            {
                // 조정(재설정)·제거 모두 활성 예약 손절을 먼저 취소한다 — 제거는 취소만으로 끝난다.
                var cancelMessage = await _orderService.CancelStopOrderAsync(position.OrderCode);
                SetStatus(cancelMessage);
            }

            // If the cancel above throws, the catch reports the error and no new stop is placed.
            if (!input.Removed)
            {
                var placeMessage = await _orderService.PlaceStopOrderAsync(new StopOrderPlaceRequest(
                    position.StCode,
                    position.StName,
                    position.OrderCode,
                    position.IsBuy,
                    position.Quantity,
                    input.Profit,
                    input.Loss));
                SetStatus(placeMessage);
            }

            await _source.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus(ex.Message);
        }
    }

    // 종목 리스트에서 종목의 틱 크기·틱 금액을 조회하고, 종목의 통화를 환율로 환산한 틱 금액을 함께 돌려 준다.
    // 실패(목록·환율 조회 오류, 종목 없음)는 null — 호출부가 화폐 단위 없이 틱만 쓴다.
    private async Task<(decimal TickSize, decimal TickValue)?> ResolveTickInfoAsync(MockPosition position)
    {
        try
        {
            var stocks = await _stockListProvider.GetStockListAsync();
            var info = stocks.FirstOrDefault(s => s.StCode == position.StCode);
            var rate = await _exchangeRateSource.GetUsdRateAsync();
            // The exchange rate is fetched even when the stock is missing from the list. A missing
            // stock and a missing rate both return null.
            if (info is null || rate is null)
            {
                return null;
            }

            // Any currency other than HKD or KRW is converted with the USD rate.
            decimal inKrw = info.Currency switch
            {
                "HKD" => rate.HkdToKrw,
                "KRW" => 1m,
                _ => rate.UsdToKrw,
            };
            // The first value is the reciprocal of StTickSize, and the second converts the
            // per-tick value into KRW for the whole position. For example, StTickSize 4,
            // StTickValue 12.5 in USD, UsdToKrw 1300 and Quantity 2 give (0.25, 32500).
            return (1m / info.StTickSize, info.StTickValue * inKrw * position.Quantity);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// A zero P/L uses the Up brush.
    /// </summary>
    public Brush EvalProfitBrush => EvalProfitLoss >= 0 ? UiBrushes.Up : UiBrushes.Down;

    public decimal Deposit => _source.Deposit;
    public decimal EvalProfitLoss => _source.EvalProfitLoss;
    public decimal ReservedMargin => _source.ReservedMargin;

    /// <summary>
    /// This sums three source values, for example 1,000,000 deposit + 200,000 margin − 50,000 P/L =
    /// 1,150,000.
    /// </summary>
    public decimal TotalAsset => _source.Deposit + _source.ReservedMargin + _source.EvalProfitLoss;

    public bool IsPositionsTab => SelectedTab == "잔고/포지션";
    public bool IsPendingTab => SelectedTab == "미체결";
    public bool IsTradesTab => SelectedTab == "체결내역";
    public bool IsStopLossTab => SelectedTab == "TP/SL내역";
}
