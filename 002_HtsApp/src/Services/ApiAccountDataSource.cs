using System.Collections.ObjectModel;
using System.Globalization;
using Hts.App.Mock;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>
/// 서버(HTS API) 기반 계좌 데이터. 예수금·미체결·포지션·체결·스탑 이력을 조회해 화면용 모델로 집계.
/// 요청별로 독립 try/catch를 둬서 한 요청 실패가 전체 갱신을 죽이지 않게 하고, 모두 실패하면 첫 예외를 던진다.
/// </summary>
public sealed class ApiAccountDataSource : IAccountDataSource
{
    /// <summary>체결·스탑 이력 조회 기간.</summary>
    private static readonly TimeSpan TradeSearchSpan = TimeSpan.FromDays(30);

    /// <summary>미체결 주문 상태.</summary>
    private const int OrderStatusOutstanding = 1;
    /// <summary>체결 주문 상태.</summary>
    private const int OrderStatusExecuted = 2;
    /// <summary>매수 구분 값.</summary>
    private const int BuySide = 2;
    /// <summary>시장가 가격유형 값.</summary>
    private const int PriceTypeMarket = 1;
    /// <summary>계좌번호가 없거나 조회에 실패했을 때 표시할 값.</summary>
    private const string UnregisteredAccountLabel = "미등록";

    private readonly HtsApiClient _apiClient;
    private readonly IStockListProvider _stockListProvider;
    private readonly IExchangeRateSource _exchangeRateSource;
    private IReadOnlyList<StockInfo>? _stocks;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>종목별 체결 주문번호(<see cref="OrderStatusExecuted"/>, 수량이 가장 큰 주문). 포지션에 주문번호를 붙여 정정/취소하기 위해.</summary>
    private IReadOnlyDictionary<string, string> _filledOrderCodes = new Dictionary<string, string>();
    /// <summary>로컬 스탑이 걸린 종목의 체결 주문번호 — 포지션 주문번호는 이쪽을 우선. <see cref="OrderStatusExecuted"/> + <c>StopLoss == 1</c>.</summary>
    private IReadOnlyDictionary<string, string> _stopLossOrderCodes = new Dictionary<string, string>();

    /// <summary>보유/대기 화면이 구독하는 갱신 이벤트 — 슬로 폴링이 뷰를 바꾸는 단일 경로.</summary>
    public event EventHandler? SnapshotChanged;
    /// <summary>서버 계좌 정보의 계좌번호를 표시용으로 보관. 없거나 조회 실패면 "미등록", 첫 조회 전에는 "-".</summary>
    public string AccountNumber { get; private set; } = "-";

    /// <param name="apiClient">계좌 API 클라이언트(미체결·예수금·포지션·체결).</param>
    /// <param name="stockListProvider">종목명 lookup용(없는 종목은 코드 그대로 표시).</param>
    /// <param name="exchangeRateSource">USD/KRW 환율(포지션 평가손익 환산용). 실패해도 예수금/포지션 표시는 유지.</param>
    public ApiAccountDataSource(
        HtsApiClient apiClient,
        IStockListProvider stockListProvider,
        IExchangeRateSource exchangeRateSource)
    {
        _apiClient = apiClient;
        _stockListProvider = stockListProvider;
        _exchangeRateSource = exchangeRateSource;
    }

    /// <inheritdoc />
    public ObservableCollection<MockPendingOrder> PendingOrders { get; } = new();

    /// <inheritdoc />
    public decimal Deposit { get; private set; }

    /// <inheritdoc />
    public decimal EvalProfitLoss { get; private set; }

    /// <inheritdoc />
    public decimal ReservedMargin { get; private set; }

    /// <inheritdoc />
    public IReadOnlyList<MockPosition> Positions { get; private set; } = Array.Empty<MockPosition>();

    /// <inheritdoc />
    public IReadOnlyList<MockTradeEntry> Trades { get; private set; } = Array.Empty<MockTradeEntry>();
    /// <inheritdoc />
    public IReadOnlyList<MockStopLossEntry> StopLossHistory { get; private set; } = Array.Empty<MockStopLossEntry>();

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // 호출이 겹쳐도 write가 직렬화되도록.
        await _refreshGate.WaitAsync(cancellationToken);
        // The release happens in finally so that a failure or cancellation inside the refresh does
        // not leave the gate held and block every later refresh.
        try
        {
            await RefreshCoreAsync(cancellationToken);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        Exception? firstError = null;
        var succeeded = 0;
        // 예수금(point) — 종목명과 무관하므로 먼저 독립 시도. 실패는 0을 쓰지 않고 유지(빈화면 방지).
        try
        {
            // On failure the previous deposit stays rather than being reset to 0, so a transient
            // error does not blank the screen.
            Deposit = await _apiClient.GetPointAsync(cancellationToken);
            succeeded++;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException) { firstError ??= e; }
        // 계좌번호는 매 갱신마다 다시 읽어 헤더 라벨을 최신 상태로.
        await LoadAccountAsync(cancellationToken);
        // 모든 종목명 조회 전 종목 1회 로드(캐시).
        _stocks ??= await _stockListProvider.GetStockListAsync(cancellationToken);
        // ToDictionary throws on a duplicate StCode, which would abort the refresh outside the
        // per-request guards.
        var names = _stocks.ToDictionary(s => s.StCode, s => s.EffectiveName);

        // 나머지 요청도 각각 독립 try/catch. 한 요청이 실패해도 나머지는 갱신되도록. 하나라도 성공하면 화면 갱신.
        try
        {
            var myOrders = await _apiClient.GetMyOrdersAsync(cancellationToken);
            // When a stock has several filled orders, the one with the largest OrderCount wins.
            // Orders without a stock code are grouped under the empty key.
            _filledOrderCodes = myOrders.Where(o => o.Status == OrderStatusExecuted && o.OrderCode != null)
                .GroupBy(o => o.Jongmok ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.OrderCount).First().OrderCode!);
            // stop_loss가 걸린 체결 주문은 따로 — 스탑 종목 정정/취소 우선.
            _stopLossOrderCodes = myOrders
                .Where(o => o.Status == OrderStatusExecuted && o.StopLoss == 1 && o.OrderCode != null)
                .GroupBy(o => o.Jongmok ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.First().OrderCode!);
            // The two dictionaries are replaced before pending orders load, so a later failure in
            // this block still leaves them updated for the positions step.
            await RefreshPendingOrdersAsync(myOrders, names, cancellationToken);
            succeeded++;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException) { firstError ??= e; }

        // 포지션 현재가는 시세 스냅샷 기준. 평가손익은 KRW로 환산.
        try
        {
            await RefreshPositionsAsync(names, cancellationToken);
            succeeded++;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException) { firstError ??= e; }

        try
        {
            await RefreshTradesAsync(names, cancellationToken);
            succeeded++;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException) { firstError ??= e; }

        try
        {
            await RefreshStopLossHistoryAsync(names, cancellationToken);
            succeeded++;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException) { firstError ??= e; }

        // The refresh throws only when every guarded request failed; if any one succeeded, the
        // event fires and failed sections keep their previous values.
        if (succeeded == 0 && firstError != null) throw firstError;
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadAccountAsync(CancellationToken cancellationToken)
    {
        try
        {
            var profile = await _apiClient.GetUserAccountAsync(cancellationToken);
            // An empty string from the server is kept as is; only null becomes the unregistered
            // label.
            AccountNumber = profile.AccountNo ?? UnregisteredAccountLabel;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            AccountNumber = UnregisteredAccountLabel;
        }
    }

    private async Task RefreshPendingOrdersAsync(
        IReadOnlyList<MyOrder> myOrders,
        Dictionary<string, string> names,
        CancellationToken cancellationToken)
    {
        // 미체결 리스트는 종목별 미체결 조회로 만든다.
        // 미체결 행에 없는 가격유형·주문번호는 같은 종목·구분·주문수량·주문가격의 MyOrder(Status==1, 미체결)에서 보강.
        var outstanding = myOrders.Where(o => o.Status == OrderStatusOutstanding).ToList();
        // The rows are gathered first and replace the list only once every per-stock call has
        // succeeded, so a failure partway through keeps the previous list on screen.
        var pending = new List<MockPendingOrder>();
        foreach (var info in _stocks!)
        {
            // This makes one request per listed stock on every refresh, so the cost grows with the
            // size of the stock list.
            var orders = await _apiClient.GetUnexecutedAsync(info.StCode, cancellationToken);
            foreach (var row in orders)
            {
                // Matching is by stock, side, quantity and price only, so two identical
                // outstanding orders pair off in order; removing the matched one keeps a second
                // identical row from taking the same order number.
                var mine = outstanding.FirstOrDefault(o =>
                    o.Jongmok == row.Jongmok && o.Gubun == row.Gubun
                    && o.OrderCount == row.OrderCount && o.OrderPrice == row.OrderPrice);
                if (mine != null) outstanding.Remove(mine);

                pending.Add(new MockPendingOrder
                {
                    StCode = row.Jongmok ?? info.StCode,
                    StName = names.TryGetValue(row.Jongmok ?? "", out var n) ? n : mine?.StName ?? row.Jongmok ?? info.StCode,
                    IsBuy = row.Gubun == BuySide,
                    IsMarket = mine?.PriceType == PriceTypeMarket,
                    Price = row.OrderPrice,
                    Quantity = row.OrderCount,
                    Time = DateTime.Now,
                    OrderCode = mine?.OrderCode
                });
            }
        }
        PendingOrders.Clear();
        foreach (var order in pending) PendingOrders.Add(order);
    }

    private async Task RefreshPositionsAsync(Dictionary<string, string> names, CancellationToken cancellationToken)
    {
        var positions = await _apiClient.GetPositionsAsync(cancellationToken);
        // This is a lookup built from the cached list; it assumes the same unique codes that the
        // names dictionary required.
        var infos = _stocks!.ToDictionary(s => s.StCode, s => s);
        // The price snapshot and exchange rate swallow their own failures, so positions still
        // display with fallbacks.
        var prices = await LoadPriceSnapshotAsync(cancellationToken);
        var rate = await LoadExchangeRateAsync(cancellationToken);
        Positions = positions
            .Select(p =>
            {
                var key = p.StCode ?? string.Empty;
                return new MockPosition
                {
                    StCode = key,
                    StName = names.GetValueOrDefault(key, p.StName ?? key),
                    IsBuy = p.NetQty > 0,
                    Quantity = Math.Abs(p.NetQty),
                    AvgPrice = p.AvgPrice,
                    CurrentPrice = prices.GetValueOrDefault(key, p.AvgPrice),
                    ProfitLoss = ResolveUnrealized(p, prices, infos, rate),
                    // 로컬 스탑 주문번호 > 체결된 주문번호.
                    OrderCode = _stopLossOrderCodes.TryGetValue(key, out var stopOrderCode)
                        ? stopOrderCode
                        : _filledOrderCodes.GetValueOrDefault(key),
                    HasStopLoss = _stopLossOrderCodes.ContainsKey(key),
                    EntryTime = p.FirstEntryAt?.ToLocalTime()
                };
            })
            .ToList();
        // The margin sums the raw server positions, and the P/L sums the converted positions.
        ReservedMargin = positions.Sum(p => p.Margin);
        EvalProfitLoss = Positions.Sum(p => p.ProfitLoss);
    }

    /// <summary>
    /// 종목별 현재가 스냅샷.
    /// 실패(403/네트워크) 시 빈 맵 — 호출부가 폴백.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, decimal>> LoadPriceSnapshotAsync(CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await _apiClient.GetQuoteSnapshotAsync(cancellationToken);
            return snapshot
                .Where(q => q.CurPrice != null)
                .ToDictionary(q => q.StCode ?? string.Empty, q => q.CurPrice!.Value);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            return new Dictionary<string, decimal>();
        }
    }

    /// <summary>환율 조회. 실패하면 null — 평가손익은 0으로 표시된다.</summary>
    private async Task<ExchangeRateQuote?> LoadExchangeRateAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _exchangeRateSource.GetUsdRateAsync(cancellationToken);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// 평가손익을 KRW로 환산한다. 종목별 가격/권장주문단위 또는 환율이 없으면 0 — 포지션 전체가 비는 일이 생기지 않게 한다(손익은 과대표시 대신 보류).
    /// </summary>
    private static decimal ResolveUnrealized(
        PositionEntry position,
        IReadOnlyDictionary<string, decimal> prices,
        IReadOnlyDictionary<string, StockInfo> infos,
        ExchangeRateQuote? rate)
    {
        var code = position.StCode ?? string.Empty;
        if (rate == null
            || !prices.TryGetValue(code, out var current)
            || !infos.TryGetValue(code, out var info))
        {
            return 0m;
        }

        // A NetQty of zero is treated as short, but the result is still 0 because the quantity
        // factor is zero.
        var sign = position.NetQty > 0 ? 1m : -1m;
        var tick = info.StTickValue * info.StTickSize;
        var multiplier = info.Currency switch
        {
            "HKD" => rate.HkdToKrw,
            "KRW" => 1m,
            _ => rate.UsdToKrw
        };
        // Worked example: a long of 3 lots bought at 100 with current price 102 and tick value ×
        // tick size = 50 gives (102 − 100) × 1 × 3 × 50 = 300 in quote currency, then × UsdToKrw.
        // Any currency other than HKD or KRW is converted at the USD rate.
        return (current - position.AvgPrice) * sign * Math.Abs(position.NetQty) * tick * multiplier;
    }

    private async Task RefreshTradesAsync(Dictionary<string, string> names, CancellationToken cancellationToken)
    {
        var summary = await _apiClient.SearchTradesAsync(
            DateTime.Today.Subtract(TradeSearchSpan).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            cancellationToken);
        Trades = summary.Select(t => new MockTradeEntry
        {
            Time = DateTime.TryParse(t.AddTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime) ? parsedTime : null,
            StName = names.GetValueOrDefault(t.Jongmok ?? string.Empty, t.Jongmok ?? string.Empty),
            IsBuy = t.Gubun == BuySide,
            Quantity = t.OrderCount,
            Price = t.AveragePrice,
            ProfitLoss = t.ProfitLoss,
            // 주문번호·주문가격·가격유형 등 체결 상세.
            OrderCode = t.OrderCode,
            OrderPrice = t.OrderPrice,
            IsMarket = t.PriceType == PriceTypeMarket,
            Commission = t.Commission,
            TotalProfitLoss = t.TotalProfitLoss,
            Overnight = t.Overnight,
            ReceptionStatus = t.ReceptionStatus,
            TreatyCount = t.TreatyCount,
            Balance = t.Balance
        }).OrderByDescending(t => t.Time).ToList();
    }

    private async Task RefreshStopLossHistoryAsync(Dictionary<string, string> names, CancellationToken cancellationToken)
    {
        var history = await _apiClient.GetStopLossHistoryAsync(
            DateTime.Today.Subtract(TradeSearchSpan).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            cancellationToken);
        StopLossHistory = history.Select(e => new MockStopLossEntry
        {
            OrderCode = e.OrderCode ?? string.Empty,
            StName = names.GetValueOrDefault(e.Jongmok ?? string.Empty, e.StName ?? e.Jongmok ?? string.Empty),
            IsBuy = e.Gubun == BuySide,
            Quantity = 0m,
            AvgPrice = e.AvgPrice,
            ProfitPrice = e.ProfitPrice,
            LossPrice = e.LossPrice,
            TreatyPrice = e.TreatyPrice == 0m ? null : e.TreatyPrice,
            AddTime = DateTime.TryParse(e.AddTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var addTime) ? addTime : DateTime.MinValue,
            CompleteTime = DateTime.TryParse(e.CompleteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var completeTime) ? completeTime : null,
            StatusText = e.Status switch
            {
                0 => "집행",
                1 => "해제",
                2 => "청산",
                _ => "-"
            }
        }).OrderByDescending(e => e.AddTime).ToList();
    }
}
