/*
 * Drives an order-entry panel for the currently selected symbol, showing live prices and KRW
 * estimates and sending new, amended and cancelled orders. Quote ticks and a one-time snapshot
 * fill a per-symbol price cache; the posted UI callback then updates the shown price, and also the
 * order price while it is in follow mode. Placing an order builds the request, asks for
 * confirmation per the trade settings, reserves TP/SL first and drops that reservation if the call
 * throws. Amend/cancel mode works on the pending orders held by the account data source. A
 * ten-second timer re-checks trading hours, and the order command is only enabled while the market
 * is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 주문 입력 패널 VM.
/// 선택 종목을 따라가며, 가격은 실시간 시세(시장가 기준)로 갱신한다.
/// </summary>
public partial class OrderPanelViewModel : ObservableObject
{
    private readonly SelectedSymbolService _selectedSymbol;
    private readonly IOrderService _orderService;
    private readonly IExchangeRateSource _exchangeRateSource;
    private readonly OrderEventBus _orderEventBus;
    private readonly IAccountDataSource _accountDataSource;
    private readonly PendingStopOrderService _pendingStops;
    private readonly IStopOrderDialogService _stopOrderDialog;
    private readonly IConfirmDialogService _confirmDialog;
    private readonly TradeSettingsService _tradeSettings;
    private readonly UiSettingsService _uiSettings;
    private readonly ToastService _toast;
    /// <summary>
    /// Captured from whichever thread builds the view model. If it is null, tick and snapshot
    /// updates are never posted to the properties, while settings and exchange-rate changes are
    /// applied directly.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly IDisposable _tickSubscription;
    /// <summary>
    /// Written from the tick callback and the snapshot preload, and read on the UI thread, hence a
    /// concurrent map. It holds the last known price per StCode so a newly selected symbol can show
    /// a price before its next tick.
    /// </summary>
    private readonly ConcurrentDictionary<string, decimal> _lastPrices = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread, so RefreshGate may set bound
    /// properties directly.
    /// </summary>
    private readonly DispatcherTimer _gateTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Null means the market is open; otherwise it holds the reason text returned by
    /// TradingHoursGate.Check.
    /// </summary>
    private string? _gateReason;
    /// <summary>
    /// Both formats are rebuilt by SetSymbol from the symbol's decimal count, so a count of 3 gives
    /// "N3" and "F3".
    /// </summary>
    private string _priceFormat = "N2";
    private string _priceFixedFormat = "F2";
    /// <summary>
    /// While true, every tick for the symbol overwrites Price. Manual edits, price picks and
    /// choosing a pending order clear it. SetSymbol and switching to limit set it again.
    /// </summary>
    private bool _priceFollow = true;
    /// <summary>
    /// Set only while the PriceText setter writes Price, so OnPriceChanged skips raising PriceText
    /// and the text being typed is not reformatted.
    /// </summary>
    private bool _priceFromText;
    /// <summary>
    /// Default rates used for every KRW figure until LoadExchangeRateAsync succeeds, and kept if
    /// that load fails.
    /// </summary>
    private ExchangeRateQuote _rateQuote = new(1400m, 180m, null);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SymbolName), nameof(TickValueText),
        nameof(OrderAmountText), nameof(RequiredMarginText),
        nameof(IsAmountMode), nameof(IsContractsMode),
        nameof(QuantityLabel), nameof(EstimatedQuantityText))]
    private StockInfo? _symbol;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMarket))]
    private bool _isLimit = true;

    /// <summary>
    /// Three-way state. IsBuy and IsSell are views over it, so setting either to false from
    /// AmendCancel switches to the other side.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBuy), nameof(IsSell),
        nameof(IsAmendCancelMode), nameof(IsOrderEntryMode))]
    private OrderSideMode _mode = OrderSideMode.Buy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderAmountText), nameof(RequiredMarginText), nameof(EstimatedQuantityText))]
    private decimal _price;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderAmountText), nameof(RequiredMarginText))]
    private decimal _quantity = 1;

    /// <summary>
    /// Default order amount. OrderAsync resets a non-positive amount back to this same value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderAmountText), nameof(RequiredMarginText), nameof(EstimatedQuantityText))]
    private decimal _amount = 100_000m;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPriceText))]
    private decimal? _currentPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeverageText), nameof(RequiredMarginText))]
    private int _leverage = 1;

    /// <summary>
    /// Only the 1x option starts checked, matching the initial Leverage of 1.
    /// </summary>
    public ObservableCollection<LeverageOption> LeverageOptions { get; }
        = new(new[] { 1, 2, 3, 5, 10, 20 }.Select(v => new LeverageOption(v) { IsChecked = v == 1 }));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StopOrderSummaryText))]
    private bool _useStopOrder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StopOrderSummaryText))]
    private decimal _stopProfit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StopOrderSummaryText))]
    private decimal _stopLoss;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderMessageBrush), nameof(StatusLineText), nameof(StatusLineBrush))]
    private string _orderMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderMessageBrush), nameof(StatusLineBrush))]
    private bool _orderMessageIsError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TradingGateText), nameof(StatusLineText), nameof(StatusLineBrush))]
    private bool _isTradingOpen = true;

    [ObservableProperty]
    private MockPendingOrder? _selectedPendingOrder;

    public IReadOnlyList<int> QuantityPresets => _uiSettings.QuantityPresets;

    public OrderPanelViewModel(
        SelectedSymbolService selectedSymbol,
        IOrderService orderService,
        IExchangeRateSource exchangeRateSource,
        OrderEventBus orderEventBus,
        IQuoteSource quoteSource,
        IAccountDataSource accountDataSource,
        OrderHotkeyBus hotkeyBus,
        OrderDraftService draftService,
        IQuoteSnapshotSource snapshotSource,
        PendingStopOrderService pendingStops,
        IStopOrderDialogService stopOrderDialog,
        IConfirmDialogService confirmDialog,
        TradeSettingsService tradeSettings,
        UiSettingsService uiSettings,
        ToastService toastService)
    {
        _selectedSymbol = selectedSymbol;
        _orderService = orderService;
        _exchangeRateSource = exchangeRateSource;
        _orderEventBus = orderEventBus;
        _accountDataSource = accountDataSource;
        _pendingStops = pendingStops;
        _stopOrderDialog = stopOrderDialog;
        _confirmDialog = confirmDialog;
        _tradeSettings = tradeSettings;
        _uiSettings = uiSettings;
        _toast = toastService;

        // Ticks can arrive on any thread; OnTick caches them and posts the property updates.
        _tickSubscription = quoteSource.Ticks.Subscribe(new ActionObserver<QuoteTick>(OnTick));
        _selectedSymbol.Changed += OnSelectedSymbolChanged;
        // Adopts a symbol that was chosen before this panel existed, since Changed only reports
        // later selections.
        if (_selectedSymbol.Current is { } current)
            SetSymbol(current);
        // Fire-and-forget. A failed snapshot just leaves the cache to be filled by ticks.
        _ = PreloadPricesAsync(snapshotSource);
        _gateTimer.Tick += (_, _) => RefreshGate();
        // Runs once now so the gate is correct before the first ten-second tick.
        RefreshGate();
        _gateTimer.Start();

        // Sets the side first, then executes with a null parameter, so OrderAsync keeps that side
        // rather than overriding it.
        hotkeyBus.OrderRequested += (_, isBuy) =>
        {
            IsBuy = isBuy;
            if (OrderCommand.CanExecute(null))
                OrderCommand.Execute(null);
        };
        hotkeyBus.AmendCancelTabRequested += (_, _) => SelectAmendCancelTabCommand.Execute(null);
        draftService.PricePickRequested += (_, pick) =>
        {
            // A price picked from the ask side turns into a buy at that limit price, and following
            // stops so the next tick does not overwrite it.
            IsBuy = pick.FromAsk;
            IsLimit = true;
            Price = pick.Price;
            _priceFollow = false;
        };
        draftService.QuickOrderRequested += (_, pick) =>
        {
            IsBuy = pick.FromAsk;
            IsLimit = true;
            Price = pick.Price;
            _priceFollow = false;
            // In amount mode the picked quantity is ignored, because the order is sized by Amount.
            if (!IsAmountMode) Quantity = pick.Quantity;
            if (OrderCommand.CanExecute(null))
                OrderCommand.Execute(null);
        };
        _ = LoadExchangeRateAsync();
        _tradeSettings.Changed += OnTradeSettingsChanged;
        // Applies the current settings at once. LoadAsync later raises Changed, and the handler
        // then applies them again.
        ApplyTradeSettings();
        _ = _tradeSettings.LoadAsync();
        _uiSettings.QuantityPresetsChanged += (_, _) => OnPropertyChanged(nameof(QuantityPresets));
    }

    private void OnSelectedSymbolChanged(object? sender, StockInfo stock) => SetSymbol(stock);

    /// <summary>
    /// Seeds the cache from one snapshot call. The shown price is set only if still null, so a tick
    /// that arrived first is not overwritten.
    /// </summary>
    private async Task PreloadPricesAsync(IQuoteSnapshotSource snapshotSource)
    {
        IReadOnlyList<QuoteSnapshotDto> quotes;
        try
        {
            quotes = await snapshotSource.GetSnapshotAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // API or network failures are silent here; other exceptions fault the discarded task.
            return;
        }

        foreach (var quote in quotes)
        {
            if (quote.CurPrice is { } price)
                _lastPrices[quote.StCode] = price;
        }

        _uiContext?.Post(_ =>
        {
            if (Symbol is not null && CurrentPrice is null && _lastPrices.TryGetValue(Symbol.StCode, out var cached))
            {
                CurrentPrice = cached;
                if (_priceFollow) Price = cached;
            }
        }, null);
    }

    /// <summary>
    /// Symbol is assigned before the formats change, but CurrentPrice and Price are assigned after,
    /// so their text uses the new decimals. A symbol with no cached price shows "-" and a zero
    /// order price until its first tick.
    /// </summary>
    private void SetSymbol(StockInfo stock)
    {
        Symbol = stock;
        var decimals = PriceFormatHelper.DecimalsForTickSize(stock.StTickSize);
        _priceFormat = "N" + decimals;
        _priceFixedFormat = "F" + decimals;
        _priceFollow = true;
        if (_lastPrices.TryGetValue(stock.StCode, out var last))
        {
            CurrentPrice = last;
            Price = last;
        }
        else
        {
            CurrentPrice = null;
            Price = 0m;
        }
        // Trading hours depend on the symbol. The gate can close and reopen as the selection
        // changes.
        RefreshGate();
        OrderMessage = string.Empty;
        // If TP/SL was on, turning it off also closes any open TP/SL dialog through
        // OnUseStopOrderChanged.
        UseStopOrder = false;
        StopProfit = 0m;
        StopLoss = 0m;
    }

    /// <summary>
    /// Caches every symbol's price, not just the selected one. The posted callback checks Symbol
    /// when it runs, so a tick for a symbol the user has since left is dropped.
    /// </summary>
    private void OnTick(QuoteTick tick)
    {
        if (tick.Price?.CurrentPrice is not { } price) return;
        _lastPrices[tick.TrKey] = price;
        _uiContext?.Post(_ =>
        {
            if (Symbol is not null && tick.TrKey == Symbol.StCode)
            {
                CurrentPrice = price;
                if (_priceFollow) Price = price;
            }
        }, null);
    }

    [RelayCommand(CanExecute = nameof(CanOrder))]
    private async Task OrderAsync(string side)
    {
        // Any other value, including the null sent by hotkeys and quick orders, keeps the current
        // side.
        if (side == "Buy") IsBuy = true;
        else if (side == "Sell") IsBuy = false;
        if (Symbol is null) return;

        decimal orderQty;
        decimal? amount = null;
        // Amount mode sends quantity 0 plus Amount; contracts mode sends the quantity with a null
        // Amount. Non-positive inputs are reset first, to 100,000 and 1.
        if (IsAmountMode)
        {
            if (Amount <= 0) Amount = 100_000m;
            orderQty = 0m;
            amount = Amount;
        }
        else
        {
            if (Quantity <= 0) Quantity = 1m;
            orderQty = Quantity;
        }
        var request = new OrderRequest(
            Symbol.StCode,
            Symbol.EffectiveName,
            IsBuy,
            IsMarket: IsMarket,
            Price: IsMarket ? (CurrentPrice ?? Price) : Price,
            Quantity: orderQty,
            Leverage: Leverage,
            Amount: amount);

        var wantsStop = UseStopOrder;
        // Checked before the confirmation dialog, so an empty TP/SL never reaches the confirm
        // step.
        if (wantsStop && StopProfit <= 0 && StopLoss <= 0)
        {
            SetOrderMessage("TP/SL 익절 또는 손절 금액을 하나 이상 입력하세요.", isError: true);
            return;
        }
        if (!ConfirmOrderEntry()) return;
        // The reservation is made before placing, so TP/SL exists by the time the order result
        // arrives. Both catch blocks remove it again. Other exception types escape without
        // removing it.
        if (wantsStop)
        {
            _pendingStops.Reserve(new PendingStopOrderService.Reservation(
                Symbol.StCode, request.StName, IsBuy, StopProfit, StopLoss, DateTime.Now));
        }
        try
        {
            var message = await _orderService.PlaceAsync(request);
            SetOrderMessage(wantsStop ? message + " TP/SL이 예약되었습니다." : message, isError: false);
            // Asks other panels listening on the bus to reload after a successful order.
            _orderEventBus.RequestRefresh();
        }
        catch (ApiException ex)
        {
            // The request's symbol and side, as the user may have changed both during the await.
            if (wantsStop) _pendingStops.CancelFor(request.StCode, request.IsBuy);
            SetOrderMessage(ex.Message, isError: true);
        }
        catch (HttpRequestException)
        {
            if (wantsStop) _pendingStops.CancelFor(request.StCode, request.IsBuy);
            SetOrderMessage("서버에 연결할 수 없습니다.", isError: true);
        }
    }

    [RelayCommand]
    private async Task SelectAmendCancelTabAsync()
    {
        // The mode switch comes first so the panel changes tabs before the refresh completes.
        Mode = OrderSideMode.AmendCancel;
        await RefreshPendingOrdersAsync();
    }

    [RelayCommand]
    private async Task ModifyAsync()
    {
        var order = SelectedPendingOrder;
        if (order is null)
        {
            SetOrderMessage("정정할 미체결 주문을 선택하세요.", isError: true);
            return;
        }
        // Only orders with a code can be amended, while CancelSelectedAsync can also handle
        // code-less ones.
        if (order.OrderCode is null)
        {
            SetOrderMessage("주문 코드가 없어 정정할 수 없습니다.", isError: true);
            return;
        }
        if (_tradeSettings.OrderConfirmModify
            && !_confirmDialog.Confirm(
                $"{order.StName} ({order.StCode}) {order.SideText} 주문을 정정하시겠습니까?\n" +
                $"가격 {order.PriceText} → {Price.ToString(_priceFormat)}\n" +
                $"수량 {order.Quantity} → {Quantity}",
                "주문 정정 확인"))
        {
            return;
        }
        try
        {
            // Sends the panel's Price and Quantity, which OnSelectedPendingOrderChanged prefilled
            // from the order and the user may have edited since.
            var message = await _orderService.ModifyAsync(
                new ModifyRequest(order.OrderCode, order.StCode, order.IsBuy, Price, Quantity));
            SetOrderMessage(message, isError: false);
            _orderEventBus.RequestRefresh();
            await RefreshPendingOrdersAsync();
        }
        catch (ApiException ex)
        {
            SetOrderMessage(ex.Message, isError: true);
        }
        catch (HttpRequestException)
        {
            SetOrderMessage("서버에 연결할 수 없습니다.", isError: true);
        }
    }

    [RelayCommand]
    private async Task CancelSelectedAsync()
    {
        var order = SelectedPendingOrder;
        if (order is null)
        {
            SetOrderMessage("취소할 미체결 주문을 선택하세요.", isError: true);
            return;
        }
        if (_tradeSettings.OrderConfirmCancel
            && !_confirmDialog.Confirm(
                $"{order.StName} ({order.StCode}) {order.SideText} 주문을 취소하시겠습니까?\n" +
                $"가격 {order.PriceText}, 수량 {order.Quantity}",
                "주문 취소 확인"))
        {
            return;
        }
        try
        {
            // A code-less order is removed from the local collection instead of calling the
            // service.
            var message = order.OrderCode is null
                ? RemoveLocally(order)
                : await _orderService.CancelAsync(order.OrderCode);
            // 취소된 종목의 예약 TP/SL은 폐기한다.
            _pendingStops.CancelFor(order.StCode, order.IsBuy);
            SetOrderMessage(message, isError: false);
            _orderEventBus.RequestRefresh();
            await RefreshPendingOrdersAsync();
        }
        catch (ApiException ex)
        {
            SetOrderMessage(ex.Message, isError: true);
        }
        catch (HttpRequestException)
        {
            SetOrderMessage("서버에 연결할 수 없습니다.", isError: true);
        }
    }

    /// <summary>
    /// Mutates the shared PendingOrders collection, which other views bound to it will also see.
    /// </summary>
    private string RemoveLocally(MockPendingOrder order)
    {
        _accountDataSource.PendingOrders.Remove(order);
        return "주문이 취소되었습니다. (샘플)";
    }

    /// <summary>
    /// Failures appear as an error message and toast instead of escaping to the command.
    /// </summary>
    private async Task RefreshPendingOrdersAsync()
    {
        try
        {
            await _accountDataSource.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetOrderMessage("미체결 조회 실패: " + ex.Message, isError: true);
        }
    }

    /// <summary>TP/SL 편집 모달. 확인 시 익절/손절 금액만 갱신한다.</summary>
    private async Task EditStopOrderAsync(bool uncheckOnCancel)
    {
        if (Symbol is null) return;
        // In amount mode the quantity comes from the estimate text, so it can be fractional or 0.
        var qty = StopOrderQuantity();
        var result = await _stopOrderDialog.AskAsync(new StopOrderDialogParams(
            StName: Symbol.EffectiveName,
            SideText: IsBuy ? "매수" : "매도",
            IsBuy: IsBuy,
            Quantity: qty,
            AvgPrice: Price,
            CurrentPrice: CurrentPrice ?? Price,
            ProfitLoss: 0m,
            TickSize: TickSize(),
            KrwPerTick: qty > 0 ? Symbol.StTickValue * AppliedRate * qty : null,
            IsModify: false,
            InitialProfit: StopProfit,
            InitialLoss: StopLoss));
        if (result is null)
        {
            // Cancelling a dialog opened by ticking TP/SL unticks it again. Cancelling an edit of
            // existing values keeps them.
            if (uncheckOnCancel) UseStopOrder = false;
            return;
        }
        StopProfit = result.Profit;
        StopLoss = result.Loss;
    }

    private decimal StopOrderQuantity()
    {
        if (IsContractsMode) return Quantity;
        // The "-" text shown when no estimate is possible fails to parse and yields 0.
        return decimal.TryParse(EstimatedQuantityText, out var q) ? q : 0m;
    }

    [RelayCommand]
    private void IncreasePrice()
    {
        _priceFollow = false;
        // The step comes from TickSize, so a symbol with StTickSize 4 moves in steps of 0.25.
        Price += TickSize();
    }

    [RelayCommand]
    private void DecreasePrice()
    {
        // Refuses a step below zero, and only turns following off when the price actually moves.
        if (Price - TickSize() >= 0)
        {
            _priceFollow = false;
            Price -= TickSize();
        }
    }

    [RelayCommand]
    private void IncreaseQuantity() => Quantity += 1;

    [RelayCommand]
    private void DecreaseQuantity()
    {
        // Never takes the quantity to zero or below, so 1 stays 1.
        if (Quantity - 1 > 0)
            Quantity -= 1;
    }

    [RelayCommand]
    private void SetQuantity(int count)
    {
        if (count > 0)
            Quantity = count;
    }

    [RelayCommand]
    private void SetLeverage(int value)
    {
        // Values above the configured maximum are ignored, not clamped.
        if (value >= 1 && value <= _tradeSettings.MaxLeverage)
            SelectLeverage(value);
    }

    private void SelectLeverage(int value)
    {
        Leverage = value;
        // Keeps exactly one option checked, matching Leverage.
        foreach (var option in LeverageOptions) option.IsChecked = option.Value == value;
    }

    private bool CanOrder() => IsTradingOpen;

    private void SetOrderMessage(string message, bool isError)
    {
        // The flag is set before the text, so the brushes already match when the status line text
        // changes. Every message is also shown as a toast.
        OrderMessageIsError = isError;
        OrderMessage = message;
        if (isError)
            _toast.Error("주문 실패", message);
        else
            _toast.Success("주문", message);
    }

    private bool ConfirmOrderEntry()
    {
        // Confirmation is switched on per side in the trade settings. With no symbol the check is
        // skipped and the caller decides.
        var skip = IsBuy ? !_tradeSettings.OrderConfirmBuy : !_tradeSettings.OrderConfirmSell;
        if (skip || Symbol is null) return true;

        var side = IsBuy ? "매수" : "매도";
        var priceText = IsMarket ? "시장가" : "지정가 " + Price.ToString(_priceFormat);
        var qtyText = IsAmountMode
            ? $"주문금액 ₩{Amount:N0}"
            : Symbol.MarketType is "KR_STOCK" or "US_STOCK" ? $"{Quantity}주" : $"{Quantity}계약";
        return _confirmDialog.Confirm(
            $"{Symbol.EffectiveName} ({Symbol.StCode})\n{side} {priceText} × {qtyText} (레버리지 {Leverage}x)\n\n주문하시겠습니까?",
            $"{side} 주문 확인");
    }

    private void OnTradeSettingsChanged(object? sender, EventArgs e)
    {
        // Settings may change on a background thread after LoadAsync, so updates are posted to the
        // captured UI context when one exists.
        if (_uiContext is null)
            ApplyTradeSettings();
        else
            _uiContext.Post(_ => ApplyTradeSettings(), null);
    }

    private void ApplyTradeSettings()
    {
        foreach (var option in LeverageOptions)
            option.IsEnabled = option.Value <= _tradeSettings.MaxLeverage;
        // Example: with a maximum of 5 and leverage 10, the highest enabled option, 5, is
        // selected. If no option is enabled, leverage stays as it was.
        if (Leverage > _tradeSettings.MaxLeverage)
        {
            var last = LeverageOptions.LastOrDefault(o => o.IsEnabled);
            if (last is not null) SelectLeverage(last.Value);
        }
        // Raised even when leverage is unchanged, because the margin rate may have changed.
        OnPropertyChanged(nameof(RequiredMarginText));
    }

    private async Task LoadExchangeRateAsync()
    {
        try
        {
            var quote = await _exchangeRateSource.GetUsdRateAsync();
            if (_uiContext is null)
            {
                Apply();
                return;
            }
            _uiContext.Post(_ => Apply(), null);

            // Swaps in the new quote and re-raises each text built from AppliedRate.
            void Apply()
            {
                _rateQuote = quote;
                OnPropertyChanged(nameof(OrderAmountText));
                OnPropertyChanged(nameof(RequiredMarginText));
                OnPropertyChanged(nameof(TickValueText));
                OnPropertyChanged(nameof(EstimatedQuantityText));
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // 환율은 표시용 — 조회 실패 시 최근 캐시(또는 기본값)를 유지한다.
        }
    }

    /// <summary>
    /// Example: profit 50,000 and loss 0 give "익절 50,000". The null placeholders for unset values
    /// are filtered out before joining.
    /// </summary>
    public string? StopOrderSummaryText => !UseStopOrder || (StopProfit <= 0 && StopLoss <= 0)
        ? string.Empty
        : string.Join(" · ", new List<string>
        {
            StopProfit > 0 ? $"익절 {StopProfit:N0}" : null!,
            StopLoss > 0 ? $"손절 {StopLoss:N0}" : null!,
        }.Where(text => text is not null));

    public bool IsMarket
    {
        get => !IsLimit;
        set => IsLimit = !value;
    }

    public bool IsSell
    {
        get => Mode == OrderSideMode.Sell;
        set => Mode = value ? OrderSideMode.Sell : OrderSideMode.Buy;
    }

    public bool IsBuy
    {
        get => Mode == OrderSideMode.Buy;
        set => Mode = value ? OrderSideMode.Buy : OrderSideMode.Sell;
    }

    public bool IsAmendCancelMode => Mode == OrderSideMode.AmendCancel;

    public bool IsOrderEntryMode => Mode != OrderSideMode.AmendCancel;

    public ObservableCollection<MockPendingOrder> PendingOrders => _accountDataSource.PendingOrders;

    public string? SymbolName => Symbol is null ? null : $"{Symbol.EffectiveName} ({Symbol.StCode})";

    public string CurrentPriceText => CurrentPrice?.ToString(_priceFormat) ?? "-";

    /// <summary>
    /// Parsing uses the current culture. Unparsable text or an unchanged value is ignored, and any
    /// accepted edit stops price following.
    /// </summary>
    public string PriceText
    {
        get => Price.ToString(_priceFixedFormat);
        set
        {
            if (!decimal.TryParse(value, out var parsed) || parsed == Price) return;
            _priceFromText = true;
            Price = parsed;
            _priceFromText = false;
            _priceFollow = false;
        }
    }

    partial void OnIsLimitChanged(bool value)
    {
        // Switching to limit snaps back to the live price and resumes following. Switching to
        // market leaves Price as it is.
        if (value)
        {
            _priceFollow = true;
            if (CurrentPrice is { } current) Price = current;
        }
    }

    partial void OnPriceChanged(decimal value)
    {
        if (!_priceFromText) OnPropertyChanged(nameof(PriceText));
    }

    partial void OnUseStopOrderChanged(bool value)
    {
        // Ticking TP/SL opens the dialog at once and unticks it if the dialog is cancelled.
        if (value)
            _ = EditStopOrderAsync(uncheckOnCancel: true);
        else
            _stopOrderDialog.CancelCurrent();
    }

    partial void OnIsTradingOpenChanged(bool value)
    {
        // The gate alone decides CanOrder, so the command must re-query it whenever the gate
        // changes.
        OrderCommand.NotifyCanExecuteChanged();
        // 상태줄은 StatusLineText(게이트/메시지)로 공용 표시
        OrderMessage = string.Empty;
    }

    partial void OnSelectedPendingOrderChanged(MockPendingOrder? value)
    {
        // Clearing the selection keeps the last copied price and quantity.
        if (value is null) return;
        Price = value.Price;
        Quantity = value.Quantity;
        _priceFollow = false;
    }

    /// <summary>
    /// Amount mode is set per symbol; with no symbol the panel is in contracts mode.
    /// </summary>
    public bool IsAmountMode => Symbol?.OrderMode == "amount";

    public bool IsContractsMode => !IsAmountMode;

    public string QuantityLabel => IsAmountMode
        ? "주문금액(KRW)"
        : Symbol?.MarketType is "KR_STOCK" or "US_STOCK"
            ? "수량(주)"
            : "계약";

    public Brush OrderMessageBrush => OrderMessageIsError ? UiBrushes.Down : UiBrushes.Up;

    public string StatusLineText => IsTradingOpen ? OrderMessage : TradingGateText;

    public Brush StatusLineBrush => IsTradingOpen ? OrderMessageBrush : UiBrushes.Down;

    public string TradingGateText
    {
        get
        {
            // Empty while open, and also when no symbol is selected.
            if (IsTradingOpen || _gateReason is null || Symbol is null) return string.Empty;
            var hours = TradingHoursGate.HoursText(Symbol);
            return hours.Length == 0
                ? _gateReason
                : $"{_gateReason} 거래시간 {hours} ({TradingHoursGate.DaysText(Symbol)})";
        }
    }

    private void RefreshGate()
    {
        // Checked against UTC; TradingHoursGate gets the symbol to judge its own hours.
        _gateReason = Symbol is null ? null : TradingHoursGate.Check(Symbol, DateTime.UtcNow);
        IsTradingOpen = _gateReason is null;
    }

    /// <summary>
    /// Example: tick value 12.5 with StTickSize 4 gives 50 KRW-convertible units per price point;
    /// either missing value counts as 1.
    /// </summary>
    private decimal PointValue => (Symbol?.StTickValue ?? 1m) * (Symbol?.StTickSize ?? 1m);

    /// <summary>
    /// Any currency other than HKD or KRW, including none, uses the USD rate.
    /// </summary>
    private decimal AppliedRate => Symbol?.Currency switch
    {
        "HKD" => _rateQuote.HkdToKrw,
        "KRW" => 1m,
        _ => _rateQuote.UsdToKrw,
    };

    /// <summary>
    /// Example: price 5,000, quantity 2, point value 50 and rate 1,400 give 700,000,000 KRW. Amount
    /// mode shows the entered amount as it is.
    /// </summary>
    private decimal OrderAmountKrw => IsAmountMode
        ? Amount
        : Price * Quantity * PointValue * AppliedRate;

    public string OrderAmountText => $"₩ {OrderAmountKrw:N0}";

    public string EstimatedQuantityText
    {
        get
        {
            if (!IsAmountMode) return "-";
            var perUnitKrw = Price * PointValue * AppliedRate;
            // Example: 100,000 KRW at price 100 with point value 1 in KRW gives 1000 units. A zero
            // price gives "-".
            return perUnitKrw <= 0 ? "-" : (Amount / perUnitKrw).ToString("0.########");
        }
    }

    /// <summary>
    /// Math.Max keeps a zero leverage from dividing by zero. Example: 700,000 at margin rate 0.1
    /// with 5x leverage gives 14,000.
    /// </summary>
    private decimal RequiredMargin =>
        OrderAmountKrw * _tradeSettings.MarginRate / Math.Max(Leverage, 1);

    public string RequiredMarginText => $"₩ {RequiredMargin:N0}";

    public string LeverageText => $"{Leverage}x";

    public string TickValueText => $"₩ {(Symbol?.StTickValue ?? 0m) * AppliedRate:N0}";

    private decimal TickSize()
        => Symbol is { StTickSize: > 0 } s ? 1m / s.StTickSize : 1m;

    public sealed partial class LeverageOption(int value) : ObservableObject
    {
        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private bool _isEnabled = true;

        public int Value { get; } = value;

        public string Text => $"{Value}x";
    }
}
