// Part of the HtsServer stand-in for the trading backend: the in-memory state every answer comes from.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Hts.Core.Models;

namespace Hts.Server;

/// <summary>
/// 요청이 규칙에 맞지 않을 때의 예외; 엔드포인트가 {"message": ...}와 상태 코드로 답한다.
/// </summary>
public sealed class RuleException(string message, int statusCode = StatusCodes.Status400BadRequest) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// 대역 서버의 메모리 상태: 사용자별 주문·포지션·체결·스탑·입출금·설정·채팅과 종목 시세·봉.
/// 모든 변경은 하나의 잠금 안에서 하고, 주문 이벤트는 잠금 밖에서 <see cref="OrderEvent"/>로 알린다.
/// </summary>
public sealed class ServerState
{
    private const int Buy = 2;
    private const int Sell = 1;
    private const int Pending = 1;
    private const int Filled = 2;
    private const int PriceTypeMarket = 1;
    private const int PriceTypeLimit = 2;
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyyMMdd"];

    private readonly object _gate = new();
    private readonly ServerData _data;
    private readonly Dictionary<string, UserState> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StockState> _stocks = new(StringComparer.Ordinal);
    private readonly List<(Notice Row, NoticeDetail Detail)> _notices = [];
    private readonly HashSet<string> _quoteTokens = new(StringComparer.Ordinal);
    private readonly string _rateTime = Now();
    private int _nextOrderId;
    private int _nextChatId;

    /// <summary>
    /// Raised after an order is accepted, modified, filled, cancelled or cleared: (user id, event).
    /// The order-event socket pushes it to that user.
    /// </summary>
    public event Action<string, OrderEventMessage>? OrderEvent;

    public ServerState(ServerData data)
    {
        _data = data;
        foreach (var seed in data.Users)
            _users[seed.UserId] = new UserState(seed, Clone(data.DefaultSettings));
        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var seed in data.Stocks)
            _stocks[seed.Info.StCode] = new StockState(seed, nowUnix);
        for (var i = 0; i < data.Notices.Count; i++)
        {
            var time = DateTime.UtcNow.AddDays(i - data.Notices.Count).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            _notices.Add((new Notice { Id = i + 1, Subject = data.Notices[i].Subject, AddTime = time }, data.Notices[i]));
        }
    }

    /// <summary>Reads the data file (hts-data.json).</summary>
    public static ServerState Load(string path) =>
        new(JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path)) ?? throw new InvalidDataException(path));

    // ---------- 사용자 ----------

    /// <summary>True when the user exists and the password matches.</summary>
    public bool CheckPassword(string? userId, string? password)
    {
        lock (_gate)
            return userId is not null && _users.TryGetValue(userId, out var user) && user.Password == password;
    }

    public UserInfo GetUser(string userId)
    {
        lock (_gate)
        {
            var seed = User(userId).Seed;
            return new UserInfo { UserId = seed.UserId, UserName = seed.UserName, UserLevel = seed.UserLevel };
        }
    }

    public AccountInfo GetAccount(string userId)
    {
        lock (_gate)
            return new AccountInfo { AccountNo = User(userId).Seed.AccountNo };
    }

    /// <summary>Deposit (KRW) after realized profit and commissions.</summary>
    public decimal GetPoint(string userId)
    {
        lock (_gate)
            return User(userId).Point;
    }

    public void ChangePassword(string userId, string currentPassword, string newPassword)
    {
        lock (_gate)
        {
            var user = User(userId);
            if (user.Password != currentPassword)
                throw new RuleException("현재 비밀번호가 일치하지 않습니다.");
            user.Password = newPassword;
        }
    }

    public UserSettings GetSettings(string userId)
    {
        lock (_gate)
            return Clone(User(userId).Settings);
    }

    public string SaveSettings(string userId, UserSettings settings)
    {
        lock (_gate)
            User(userId).Settings = Clone(settings);
        return "설정이 저장되었습니다.";
    }

    public ExchangeRate GetExchangeRate() =>
        new() { Usd = _data.ExchangeRate.Usd, Hkd = _data.ExchangeRate.Hkd, UpdateTime = _rateTime };

    public TradeConfig GetTradeConfig() => Clone(_data.TradeConfig);

    /// <summary>Issues a quote-feed token to subscribe with.</summary>
    public string IssueQuoteToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_gate)
            _quoteTokens.Add(token);
        return token;
    }

    /// <summary>True for a token issued by <see cref="IssueQuoteToken"/>.</summary>
    public bool IsQuoteToken(string token)
    {
        lock (_gate)
            return _quoteTokens.Contains(token);
    }

    // ---------- 공지 / 채팅 ----------

    public List<Notice> GetNotices()
    {
        lock (_gate)
            return _notices.Select(n => n.Row).OrderByDescending(n => n.Id).Select(Clone).ToList();
    }

    public NoticeDetail GetNotice(int id)
    {
        lock (_gate)
        {
            var match = _notices.FirstOrDefault(n => n.Row.Id == id);
            return match.Detail is null ? throw new RuleException("공지를 찾을 수 없습니다.", StatusCodes.Status404NotFound) : Clone(match.Detail);
        }
    }

    /// <summary>Stores a chat message from the user and returns it as stored.</summary>
    public ChatMessageEntry AddChat(string userId, string? content)
    {
        lock (_gate)
        {
            var entry = new ChatMessageEntry { Id = ++_nextChatId, Sender = userId, Content = content, Timestamp = DateTime.UtcNow.ToString("o") };
            User(userId).Chat.Add(entry);
            return Clone(entry);
        }
    }

    /// <summary>The user's chat messages, oldest first; with a limit only the newest that many.</summary>
    public List<ChatMessageEntry> ListChat(string userId, int? limit)
    {
        lock (_gate)
        {
            var chat = User(userId).Chat;
            return chat.Skip(limit is > 0 ? Math.Max(0, chat.Count - limit.Value) : 0).Select(Clone).ToList();
        }
    }

    // ---------- 입출금 ----------

    public List<CashHistoryEntry> GetCash(string userId)
    {
        lock (_gate)
            return User(userId).Cash.AsEnumerable().Reverse().Select(Clone).ToList();
    }

    public string RequestCash(string userId, CashRequest request)
    {
        lock (_gate)
        {
            var user = User(userId);
            if (request.Gubun is not ((int)CashGubun.Deposit or (int)CashGubun.Withdrawal))
                throw new RuleException("입출금 구분이 올바르지 않습니다.");
            if (request.RequestAmount <= 0)
                throw new RuleException("신청 금액을 입력하세요.");
            var withdrawal = request.Gubun == (int)CashGubun.Withdrawal;
            var pendingOut = user.Cash.Where(c => c.Gubun == (int)CashGubun.Withdrawal && c.Status == (int)CashStatus.Requested).Sum(c => c.RequestAmount);
            if (withdrawal && request.RequestAmount > user.Point - UsedMargin(user) - pendingOut)
                throw new RuleException("출금 가능 금액을 초과했습니다.");
            user.Cash.Add(new CashHistoryEntry
            {
                AddTime = Now(), Gubun = request.Gubun, RequestAmount = request.RequestAmount, Status = (int)CashStatus.Requested,
            });
            return $"{(withdrawal ? "출금" : "입금")} 신청이 접수되었습니다. ({request.RequestAmount:N0}원)";
        }
    }

    // ---------- 주문 ----------

    public string PlaceMarketOrder(string userId, MarketOrderRequest request) =>
        Place(userId, request.StockCode, request.Gbn, null, ParseDecimal(request.Quantity), ParseAmount(request.Amount), request.Leverage);

    public string PlaceLimitOrder(string userId, LimitOrderRequest request) =>
        Place(userId, request.StockCode, request.Gbn, ParseDecimal(request.Price), request.Quantity, ParseAmount(request.Amount), request.Leverage);

    public string ModifyOrder(string userId, ModifyOrderRequest request)
    {
        var events = new List<(string, OrderEventMessage)>();
        string text;
        lock (_gate)
        {
            var user = User(userId);
            var row = PendingRow(user, request.OrderCode);
            var stock = _stocks[row.Order.Jongmok];
            if (request.Price <= 0)
                throw new RuleException("주문 가격이 올바르지 않습니다.");
            row.Order.OrderPrice = request.Price;
            if (request.Quantity > 0)
                row.Order.OrderCount = request.Quantity;
            if (Marketable(row.Order, stock.Last))
            {
                Fill(user, stock, row, stock.Last, "limit", events);
                text = $"{row.Order.StName} 정정 주문이 {stock.Last}에 체결되었습니다. (주문번호 {row.Order.OrderCode})";
            }
            else
            {
                events.Add((userId, Event("modified", "modify", row.Order, request.Price)));
                text = $"{row.Order.StName} 주문이 {row.Order.OrderCount:0.########}계약 @ {request.Price}로 정정되었습니다. (주문번호 {row.Order.OrderCode})";
            }
        }
        Raise(events);
        return text;
    }

    public string CancelOrder(string userId, string orderCode)
    {
        var events = new List<(string, OrderEventMessage)>();
        string text;
        lock (_gate)
        {
            var user = User(userId);
            var row = PendingRow(user, orderCode);
            user.Orders.Remove(row);
            events.Add((userId, Event("cancelled", "cancel", row.Order, row.Order.OrderPrice)));
            text = $"{row.Order.StName} 주문이 취소되었습니다. (주문번호 {orderCode})";
        }
        Raise(events);
        return text;
    }

    /// <summary>Closes the whole position of the filled order's stock at the current price.</summary>
    public string ClearOrder(string userId, string orderCode)
    {
        var events = new List<(string, OrderEventMessage)>();
        string text;
        lock (_gate)
        {
            var user = User(userId);
            var order = user.Orders.FirstOrDefault(r => r.Order.OrderCode == orderCode && r.Order.Status == Filled)?.Order
                ?? throw new RuleException("청산할 체결 주문을 찾을 수 없습니다.", StatusCodes.Status404NotFound);
            var stock = _stocks[order.Jongmok];
            if (!user.Positions.TryGetValue(order.Jongmok, out var position))
                throw new RuleException("청산할 포지션이 없습니다.");
            var quantity = Math.Abs(position.NetQty);
            CloseAtMarket(user, stock, position, "clearing", events);
            text = $"{stock.Info.StName} {quantity:0.########}계약이 {stock.Last}에 청산되었습니다.";
        }
        Raise(events);
        return text;
    }

    /// <summary>Sets take-profit / stop-loss (KRW amounts) on a filled order's position.</summary>
    public string PlaceStopOrder(string userId, StopOrderRequest request)
    {
        lock (_gate)
        {
            var user = User(userId);
            if (request.ProfitAmount <= 0 && request.LossAmount <= 0)
                throw new RuleException("익절 또는 손절 금액을 입력하세요.");
            var order = user.Orders.FirstOrDefault(r => r.Order.OrderCode == request.OrderCode && r.Order.Status == Filled)?.Order
                ?? throw new RuleException("체결 주문을 찾을 수 없습니다.", StatusCodes.Status404NotFound);
            if (!user.Positions.TryGetValue(order.Jongmok, out var position))
                throw new RuleException("보유 포지션이 없습니다.");
            var stock = _stocks[order.Jongmok];
            var quantity = request.Quantity > 0 ? Math.Min(request.Quantity, Math.Abs(position.NetQty)) : Math.Abs(position.NetQty);
            var perPrice = quantity * PointValueKrw(stock);
            var sign = Math.Sign(position.NetQty);
            var step = Step(stock.Info);
            var profitPrice = request.ProfitAmount > 0 ? RoundToStep(position.AvgPrice + sign * request.ProfitAmount / perPrice, step) : 0m;
            var lossPrice = request.LossAmount > 0 ? RoundToStep(position.AvgPrice - sign * request.LossAmount / perPrice, step) : 0m;
            user.Stops.RemoveAll(s => s.OrderCode == request.OrderCode);
            user.Stops.Add(new StopLossHistoryEntry
            {
                OrderCode = request.OrderCode, StName = stock.Info.StName, Jongmok = stock.Info.StCode,
                Gubun = sign > 0 ? Buy : Sell,
                ProfitPrice = profitPrice, LossPrice = lossPrice, AvgPrice = position.AvgPrice, AddTime = Now(),
            });
            order.StopLoss = 1;
            return $"{stock.Info.StName} TP/SL이 설정되었습니다. (익절 {(profitPrice == 0 ? "-" : profitPrice)} / 손절 {(lossPrice == 0 ? "-" : lossPrice)})";
        }
    }

    public string CancelStopOrder(string userId, string orderCode)
    {
        lock (_gate)
        {
            var user = User(userId);
            var stop = user.Stops.FirstOrDefault(s => s.OrderCode == orderCode)
                ?? throw new RuleException("설정된 TP/SL이 없습니다.", StatusCodes.Status404NotFound);
            FinishStop(user, stop, StopLossStatus.ReleasedByUser, 0m);
            return $"{stop.StName} TP/SL이 해제되었습니다.";
        }
    }

    public List<MyOrder> GetOrders(string userId)
    {
        lock (_gate)
            return User(userId).Orders.Select(r => Clone(r.Order)).ToList();
    }

    public List<UnexecutedOrder> GetUnexecuted(string userId, string jongmok)
    {
        lock (_gate)
            return User(userId).Orders.Where(r => r.Order.Status == Pending && r.Order.Jongmok == jongmok)
                .Select(r => new UnexecutedOrder
                {
                    Jongmok = r.Order.Jongmok, Gubun = r.Order.Gubun, OrderCount = r.Order.OrderCount,
                    OrderPrice = r.Order.OrderPrice, Status = r.Order.Status,
                }).ToList();
    }

    public List<PositionEntry> GetPositions(string userId)
    {
        lock (_gate)
            return User(userId).Positions.Select(p => new PositionEntry
            {
                StCode = p.Key, StName = _stocks[p.Key].Info.StName, NetQty = p.Value.NetQty, AvgPrice = p.Value.AvgPrice,
                Margin = Margin(_stocks[p.Key], p.Value.AvgPrice, Math.Abs(p.Value.NetQty), p.Value.Leverage),
                Leverage = p.Value.Leverage, FirstEntryAt = p.Value.FirstEntryAt,
            }).ToList();
    }

    /// <summary>Open positions carried overnight, with the overnight fee on their KRW value.</summary>
    public List<OvernightOrder> GetOvernight(string userId)
    {
        lock (_gate)
        {
            var user = User(userId);
            return user.Positions.Select(p =>
            {
                var stock = _stocks[p.Key];
                var quantity = Math.Abs(p.Value.NetQty);
                var code = user.Orders.LastOrDefault(r => r.Order.Jongmok == p.Key && r.Order.Status == Filled)?.Order.OrderCode ?? "";
                return new OvernightOrder
                {
                    Jongmok = p.Key, StName = stock.Info.StName, Status = (int)OrderStatus.Overnight, OrderPrice = p.Value.AvgPrice,
                    OrderCount = quantity, Gubun = p.Value.NetQty > 0 ? Buy : Sell, OrderCode = code, FeeType = "percent",
                    FeeRate = _data.OvernightFeeRate,
                    FeeKrw = decimal.Round(stock.Last * quantity * PointValueKrw(stock) * _data.OvernightFeeRate / 100m, 0),
                    PointValue = PointValue(stock.Info), Currency = stock.Info.Currency ?? "USD",
                };
            }).ToList();
        }
    }

    public List<TradeHistoryEntry> SearchTrades(string userId, string startDate, string endDate)
    {
        var (start, end) = (ParseDate(startDate), ParseDate(endDate));
        lock (_gate)
            return User(userId).Trades.Where(t => InRange(t.AddTime, start, end)).Reverse().Select(Clone).ToList();
    }

    public List<StopLossHistoryEntry> SearchStopHistory(string userId, string startDate, string endDate)
    {
        var (start, end) = (ParseDate(startDate), ParseDate(endDate));
        lock (_gate)
            return User(userId).StopHistory.Where(t => InRange(t.AddTime, start, end)).Reverse().Select(Clone).ToList();
    }

    // ---------- 시세 ----------

    public List<StockInfo> GetStocks()
    {
        lock (_gate)
            return _stocks.Values.Select(s => Clone(s.Info)).ToList();
    }

    public List<QuoteSnapshotDto> GetSnapshots()
    {
        lock (_gate)
            return _stocks.Values.Select(Snapshot).ToList();
    }

    /// <summary>One stock's quote, or null for an unknown code.</summary>
    public QuoteSnapshotDto? GetSnapshot(string stCode)
    {
        lock (_gate)
            return _stocks.TryGetValue(stCode, out var stock) ? Snapshot(stock) : null;
    }

    /// <summary>
    /// Moves a stock's price by whole ticks (a trade of one lot), then fills the pending limit orders
    /// and TP/SL stops the new price reaches.
    /// </summary>
    public void MovePrice(string stCode, int ticks)
    {
        var events = new List<(string, OrderEventMessage)>();
        lock (_gate)
        {
            var stock = Stock(stCode);
            var step = Step(stock.Info);
            var last = Math.Max(step, stock.Last + ticks * step);
            stock.Record(last, 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            foreach (var user in _users.Values)
            {
                foreach (var row in user.Orders.Where(r => r.Order.Status == Pending && r.Order.Jongmok == stCode && Marketable(r.Order, last)).ToList())
                    Fill(user, stock, row, row.Order.OrderPrice, "limit", events);
                foreach (var stop in user.Stops.Where(st => st.Jongmok == stCode && StopReached(st, last)).ToList())
                    if (user.Positions.TryGetValue(stCode, out var position))
                        CloseAtMarket(user, stock, position, "stl_execute", events);
            }
        }
        Raise(events);
    }

    /// <summary>
    /// Candles of a stock between two unix times: interval "1".."60" minutes, "1D" or "1W", the
    /// newest <paramref name="limit"/> of them.
    /// </summary>
    public List<ChartCandle> GetCandles(string name, long from, long to, string interval, int limit)
    {
        lock (_gate)
        {
            var stock = Stock(name);
            Func<long, long> bucket;
            List<Bar> source;
            if (interval == "1D")
                (source, bucket) = (stock.Days, DayStart);
            else if (interval == "1W")
                // Unix time 0 was a Thursday; weeks start on Monday 00:00 UTC.
                (source, bucket) = (stock.Days, t => DayStart(t) - (t / 86400 + 3) % 7 * 86400);
            else if (int.TryParse(interval, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) && minutes is > 0 and <= 1440)
                (source, bucket) = (stock.Minutes, t => t - t % (minutes * 60L));
            else
                throw new RuleException("지원하지 않는 주기입니다.");

            var candles = source.Where(b => b.Time >= from && b.Time <= to)
                .GroupBy(b => bucket(b.Time))
                .Select(g => new ChartCandle
                {
                    Timestamp = g.Key, Open = g.First().Open, High = g.Max(b => b.High), Low = g.Min(b => b.Low),
                    Close = g.Last().Close, Volume = g.Sum(b => b.Volume),
                }).ToList();
            return limit > 0 ? candles.TakeLast(limit).ToList() : candles;
        }
    }

    // ---------- 내부 ----------

    private string Place(string userId, string stockCode, int gbn, decimal? limitPrice, decimal quantity, decimal? amount, int leverage)
    {
        var events = new List<(string, OrderEventMessage)>();
        string text;
        lock (_gate)
        {
            var user = User(userId);
            var stock = Stock(stockCode);
            if (gbn is not (Buy or Sell))
                throw new RuleException("매수/매도 구분이 올바르지 않습니다.");
            var price = limitPrice ?? stock.Last;
            if (price <= 0)
                throw new RuleException("주문 가격이 올바르지 않습니다.");
            // Amount orders are sized by KRW: amount / (price x point value in KRW).
            if (amount is > 0 && quantity <= 0)
                quantity = decimal.Round(amount.Value / (price * PointValueKrw(stock)), 8);
            if (quantity <= 0)
                throw new RuleException("주문 수량이 올바르지 않습니다.");
            var maxLeverage = _data.TradeConfig.LeverageEnabled ? Math.Max(1, _data.TradeConfig.MaxLeverage) : 1;
            leverage = Math.Clamp(leverage, 1, maxLeverage);
            CheckMargin(user, stock, gbn == Buy, price, quantity, leverage);

            var id = ++_nextOrderId;
            var row = new OrderRow(new MyOrder
            {
                Id = id, Jongmok = stock.Info.StCode, StName = stock.Info.StName, Status = Pending,
                PriceType = limitPrice is null ? PriceTypeMarket : PriceTypeLimit, Gubun = gbn,
                OrderCode = $"O{id:D8}", OrderCount = quantity, OrderPrice = price,
            }, leverage);
            user.Orders.Add(row);
            var side = gbn == Buy ? "매수" : "매도";
            if (limitPrice is null || Marketable(row.Order, stock.Last))
            {
                Fill(user, stock, row, stock.Last, limitPrice is null ? "marketOrder" : "limit", events);
                text = $"{stock.Info.StName} {side} {quantity:0.########}계약이 {stock.Last}에 체결되었습니다. (주문번호 {row.Order.OrderCode})";
            }
            else
            {
                events.Add((userId, Event("accepted", "limit", row.Order, price)));
                text = $"{stock.Info.StName} {side} 지정가 주문이 접수되었습니다. ({quantity:0.########}계약 @ {price}, 주문번호 {row.Order.OrderCode})";
            }
        }
        Raise(events);
        return text;
    }

    /// <summary>Closes a position with an opposite market order at the current price.</summary>
    private void CloseAtMarket(UserState user, StockState stock, PositionRow position, string gbn, List<(string, OrderEventMessage)> events)
    {
        var id = ++_nextOrderId;
        var row = new OrderRow(new MyOrder
        {
            Id = id, Jongmok = stock.Info.StCode, StName = stock.Info.StName, Status = Pending, PriceType = PriceTypeMarket,
            Gubun = position.NetQty > 0 ? Sell : Buy, OrderCode = $"O{id:D8}", OrderCount = Math.Abs(position.NetQty),
            OrderPrice = stock.Last,
        }, position.Leverage);
        user.Orders.Add(row);
        Fill(user, stock, row, stock.Last, gbn, events);
    }

    /// <summary>
    /// Fills an order at a price: updates the position (average price, realized profit in KRW),
    /// the deposit (profit less commission), the trade history and the stock's candles.
    /// </summary>
    private void Fill(UserState user, StockState stock, OrderRow row, decimal price, string gbn, List<(string, OrderEventMessage)> events)
    {
        var order = row.Order;
        var code = stock.Info.StCode;
        var quantity = order.OrderCount;
        var signed = order.Gubun == Buy ? quantity : -quantity;
        var position = user.Positions.GetValueOrDefault(code) ?? new PositionRow { FirstEntryAt = DateTime.UtcNow, Leverage = row.Leverage };
        var realized = 0m;
        if (position.NetQty == 0 || Math.Sign(position.NetQty) == Math.Sign(signed))
        {
            var held = Math.Abs(position.NetQty);
            position.AvgPrice = (position.AvgPrice * held + price * quantity) / (held + quantity);
            position.NetQty += signed;
            position.Leverage = row.Leverage;
        }
        else
        {
            var closing = Math.Min(quantity, Math.Abs(position.NetQty));
            realized = decimal.Round((price - position.AvgPrice) * Math.Sign(position.NetQty) * closing * PointValueKrw(stock), 0);
            position.NetQty += signed;
            // A reversal opens the rest on the other side at this price.
            if (position.NetQty != 0 && Math.Sign(position.NetQty) == Math.Sign(signed))
                (position.AvgPrice, position.FirstEntryAt) = (price, DateTime.UtcNow);
        }

        var commission = decimal.Round(stock.Info.StFee * quantity, 0);
        user.Point += realized - commission;
        user.TotalProfit += realized;
        order.Status = Filled;
        order.OrderPrice = order.PriceType == PriceTypeMarket ? price : order.OrderPrice;
        if (position.NetQty == 0)
        {
            user.Positions.Remove(code);
            var status = gbn switch { "clearing" => StopLossStatus.ClearedByUser, "stl_execute" => StopLossStatus.Executed, _ => StopLossStatus.ReleasedByUser };
            foreach (var stop in user.Stops.Where(s => s.Jongmok == code).ToList())
                FinishStop(user, stop, status, price);
            user.Orders.RemoveAll(r => r.Order.Jongmok == code && r.Order.Status == Filled);
        }
        else
        {
            user.Positions[code] = position;
        }

        user.Trades.Add(new TradeHistoryEntry
        {
            Jongmok = code, Gubun = order.Gubun, OrderCode = order.OrderCode, OrderCount = quantity, OrderPrice = order.OrderPrice,
            PriceType = order.PriceType, AveragePrice = price, Commission = commission, ProfitLoss = realized,
            TotalProfitLoss = user.TotalProfit, ReceptionStatus = "체결완료", TreatyCount = quantity, AddTime = Now(), Balance = user.Point,
        });
        stock.Record(price, quantity, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        events.Add((user.Seed.UserId, Event("completed", gbn, order, price)));
    }

    private static void FinishStop(UserState user, StopLossHistoryEntry stop, StopLossStatus status, decimal price)
    {
        user.Stops.Remove(stop);
        stop.Status = (int)status;
        stop.TreatyPrice = price;
        stop.CompleteTime = Now();
        user.StopHistory.Add(stop);
        foreach (var row in user.Orders.Where(r => r.Order.OrderCode == stop.OrderCode))
            row.Order.StopLoss = 0;
    }

    private static bool StopReached(StopLossHistoryEntry stop, decimal last) => stop.Gubun == Buy
        ? (stop.ProfitPrice > 0 && last >= stop.ProfitPrice) || (stop.LossPrice > 0 && last <= stop.LossPrice)
        : (stop.ProfitPrice > 0 && last <= stop.ProfitPrice) || (stop.LossPrice > 0 && last >= stop.LossPrice);

    /// <summary>A buy limit at or above the last price, or a sell limit at or below it, trades now.</summary>
    private static bool Marketable(MyOrder order, decimal last) =>
        order.Gubun == Buy ? order.OrderPrice >= last : order.OrderPrice <= last;

    /// <summary>
    /// New exposure needs margin (KRW value x margin rate / leverage) within the deposit not already
    /// held by positions and pending orders; an order that only reduces a position needs none.
    /// </summary>
    private void CheckMargin(UserState user, StockState stock, bool isBuy, decimal price, decimal quantity, int leverage)
    {
        if (user.Positions.TryGetValue(stock.Info.StCode, out var position) && position.NetQty > 0 != isBuy && quantity <= Math.Abs(position.NetQty))
            return;
        if (Margin(stock, price, quantity, leverage) > user.Point - UsedMargin(user))
            throw new RuleException("증거금이 부족합니다.");
    }

    private decimal UsedMargin(UserState user) =>
        user.Positions.Sum(p => Margin(_stocks[p.Key], p.Value.AvgPrice, Math.Abs(p.Value.NetQty), p.Value.Leverage))
        + user.Orders.Where(r => r.Order.Status == Pending).Sum(r => Margin(_stocks[r.Order.Jongmok], r.Order.OrderPrice, r.Order.OrderCount, r.Leverage));

    private decimal Margin(StockState stock, decimal price, decimal quantity, int leverage) =>
        decimal.Round(price * quantity * PointValueKrw(stock) * _data.TradeConfig.MarginRate / Math.Max(leverage, 1), 0);

    /// <summary>KRW value of one whole price unit of one lot.</summary>
    private decimal PointValueKrw(StockState stock) => PointValue(stock.Info) * (stock.Info.Currency switch
    {
        "KRW" => 1m,
        "HKD" => _data.ExchangeRate.Hkd,
        _ => _data.ExchangeRate.Usd,
    });

    private static decimal PointValue(StockInfo info) => info.StTickValue * info.StTickSize;

    /// <summary>The price step of one tick.</summary>
    public static decimal Step(StockInfo info) => info.StTickSize > 0 ? 1m / info.StTickSize : 1m;

    private static decimal RoundToStep(decimal price, decimal step) => Math.Max(step, Math.Round(price / step) * step);

    private static OrderEventMessage Event(string status, string gbn, MyOrder order, decimal price) => new()
    {
        Status = status, Gbn = gbn, BuySell = order.Gubun.ToString(CultureInfo.InvariantCulture), StockName = order.StName,
        CurrentPrice = price, Quantity = order.OrderCount,
    };

    private void Raise(List<(string UserId, OrderEventMessage Message)> events)
    {
        foreach (var (userId, message) in events)
            OrderEvent?.Invoke(userId, message);
    }

    private QuoteSnapshotDto Snapshot(StockState stock)
    {
        var today = stock.Days[^1];
        var diff = stock.Last - stock.PrevClose;
        return new QuoteSnapshotDto
        {
            StCode = stock.Info.StCode, CurPrice = stock.Last, YDiffPrice = diff,
            Rate = stock.PrevClose == 0 ? 0 : decimal.Round(diff / stock.PrevClose * 100m, 2),
            Sign = diff > 0 ? "2" : diff < 0 ? "5" : "3",
            Open = (decimal)today.Open, High = (decimal)today.High, Low = (decimal)today.Low, Volume = (decimal)today.Volume,
        };
    }

    private UserState User(string userId) =>
        _users.TryGetValue(userId, out var user) ? user : throw new RuleException("사용자를 찾을 수 없습니다.", StatusCodes.Status401Unauthorized);

    private StockState Stock(string stCode) =>
        _stocks.TryGetValue(stCode, out var stock) ? stock : throw new RuleException("종목을 찾을 수 없습니다.", StatusCodes.Status404NotFound);

    private static OrderRow PendingRow(UserState user, string orderCode) =>
        user.Orders.FirstOrDefault(r => r.Order.OrderCode == orderCode && r.Order.Status == Pending)
        ?? throw new RuleException("미체결 주문을 찾을 수 없습니다.", StatusCodes.Status404NotFound);

    private static decimal ParseDecimal(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : throw new RuleException("숫자 형식이 올바르지 않습니다.");

    private static decimal? ParseAmount(string? text) => text is null ? null : ParseDecimal(text);

    private static DateTime ParseDate(string text) =>
        DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : throw new RuleException("날짜 형식이 올바르지 않습니다.");

    private static bool InRange(string time, DateTime start, DateTime end) =>
        DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) && t.Date >= start && t.Date <= end;

    // Days start at UTC midnight, as the client's bar floor (CandleTickUpdater.FloorBarTime) has them.
    private static long DayStart(long unix) => unix - unix % 86400;

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value))!;

    private sealed class UserState(UserSeed seed, UserSettings settings)
    {
        public UserSeed Seed { get; } = seed;
        public string Password { get; set; } = seed.Password;
        public decimal Point { get; set; } = seed.Point;
        public decimal TotalProfit { get; set; }
        public UserSettings Settings { get; set; } = settings;
        public List<OrderRow> Orders { get; } = [];
        public Dictionary<string, PositionRow> Positions { get; } = new(StringComparer.Ordinal);
        public List<TradeHistoryEntry> Trades { get; } = [];
        public List<CashHistoryEntry> Cash { get; } = [];
        public List<StopLossHistoryEntry> Stops { get; } = [];
        public List<StopLossHistoryEntry> StopHistory { get; } = [];
        public List<ChatMessageEntry> Chat { get; } = [];
    }

    private sealed record OrderRow(MyOrder Order, int Leverage);

    private sealed class PositionRow
    {
        public decimal NetQty { get; set; }
        public decimal AvgPrice { get; set; }
        public int Leverage { get; set; } = 1;
        public DateTime FirstEntryAt { get; set; }
    }

    private sealed class Bar(long time, double open, double high, double low, double close, double volume)
    {
        public long Time { get; } = time;
        public double Open { get; } = open;
        public double High { get; set; } = high;
        public double Low { get; set; } = low;
        public double Close { get; set; } = close;
        public double Volume { get; set; } = volume;
    }

    /// <summary>
    /// A stock's last price and its minute (10 days) and daily (3 years) bars. The history is a seeded
    /// walk in whole ticks that ends at the data file's price, today opening at the previous close;
    /// every trade after that updates the current bars.
    /// </summary>
    private sealed class StockState
    {
        public StockState(StockSeed seed, long nowUnix)
        {
            Info = seed.Info;
            Last = seed.Price;
            PrevClose = seed.PrevClose;
            var random = new Random(seed.Info.Id);
            var step = (double)Step(seed.Info);
            Minutes = Walk(random, (double)Last, null, step, 3, nowUnix - nowUnix % 60, 60, 10 * 1440);
            Days = Walk(random, (double)Last, (double)PrevClose, step, 40, DayStart(nowUnix), 86400, 3 * 365);
        }

        public StockInfo Info { get; }
        public decimal Last { get; private set; }
        public decimal PrevClose { get; }
        public List<Bar> Minutes { get; }
        public List<Bar> Days { get; }

        /// <summary>A trade at a price: becomes the last price and goes into the current bars.</summary>
        public void Record(decimal price, decimal quantity, long nowUnix)
        {
            Last = price;
            Update(Minutes, nowUnix - nowUnix % 60, (double)price, (double)quantity);
            Update(Days, DayStart(nowUnix), (double)price, (double)quantity);
        }

        private static void Update(List<Bar> bars, long start, double price, double quantity)
        {
            if (bars[^1].Time != start)
            {
                bars.Add(new Bar(start, price, price, price, price, quantity));
                return;
            }
            var bar = bars[^1];
            bar.High = Math.Max(bar.High, price);
            bar.Low = Math.Min(bar.Low, price);
            bar.Close = price;
            bar.Volume += quantity;
        }

        private static List<Bar> Walk(Random random, double last, double? lastOpen, double step, int maxTicks, long lastStart, long span, int count)
        {
            var bars = new Bar[count];
            var close = last;
            for (var i = count - 1; i >= 0; i--)
            {
                var open = i == count - 1 && lastOpen is { } o ? o : Math.Max(step, close + random.Next(-maxTicks, maxTicks + 1) * step);
                var high = Math.Max(open, close) + random.Next(0, maxTicks / 2 + 1) * step;
                var low = Math.Max(step, Math.Min(open, close) - random.Next(0, maxTicks / 2 + 1) * step);
                bars[i] = new Bar(lastStart - (count - 1 - i) * span, Round(open), Round(high), Round(low), Round(close), random.Next(10, 500));
                close = open;
            }
            return bars.ToList();

            double Round(double price) => Math.Round(Math.Round(price / step) * step, 10);
        }
    }
}
