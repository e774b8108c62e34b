/*
 * Static in-memory sample data that stands in for live account, market and support data:
 * instrument definitions, open positions, trade history, cash requests, overnight orders, chat and
 * notices. The collections are built once, when the class is first used, so every time-stamped
 * entry is fixed relative to that moment rather than to when it is read. Instruments in Stocks are
 * matched to BasePrices by StCode, and GenerateCandles starts its random walk from that base
 * price. Positions is a mutable List while the other collections are read-only views.
 */
using Hts.Core.Models;
using ScottPlot;

namespace Hts.App.Mock;

public static class MockData
{
    /// <summary>
    /// Fifteen instruments, each with a distinct StCode that also has an entry in BasePrices.
    /// Entries that omit MarketType, Currency or DisplayName keep whatever StockInfo initializes
    /// those members to.
    /// </summary>
    public static IReadOnlyList<StockInfo> Stocks { get; } =
    [
        new StockInfo { Id = 1, StCode = "ES", StName = "S&P500미니", DisplayName = "미국 S&P500 선물", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 4M, StTickValue = 50M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 2, StCode = "NQ", StName = "나스닥100미니", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 4M, StTickValue = 20M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 3, StCode = "YM", StName = "다우미니", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 1M, StTickValue = 5M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 4, StCode = "VIX", StName = "VIX", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 20M, StTickValue = 1000M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 5, StCode = "6E", StName = "유로 FX", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 20000M, StTickValue = 6.25M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 6, StCode = "6J", StName = "엔화", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 200000M, StTickValue = 12.5M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 7, StCode = "GC", StName = "금", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 10M, StTickValue = 10M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 8, StCode = "SI", StName = "은", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 200M, StTickValue = 5000M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 9, StCode = "CL", StName = "WTI", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 100M, StTickValue = 1000M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 10, StCode = "NG", StName = "천연가스", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 1000M, StTickValue = 10000M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 11, StCode = "ZS", StName = "콩", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 4M, StTickValue = 50M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 12, StCode = "ZC", StName = "옥수수", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 4M, StTickValue = 50M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 13, StCode = "KE", StName = "소고기", StTrchcd = "OVC", StTrhgcd = "OVH", StTickSize = 40M, StTickValue = 400M, StFee = 30000M, OrderMode = "contracts" },
        new StockInfo { Id = 14, StCode = "BTC", StName = "비트코인", MarketType = "CRYPTO", StTrchcd = "UPBIT", StTrhgcd = "UBH", StTickSize = 0.001M, StTickValue = 1000M, StFee = 0M, Currency = "KRW", OrderMode = "amount" },
        new StockInfo { Id = 15, StCode = "207940", StName = "삼성바이오로직스", MarketType = "KR_STOCK", StTrchcd = "K3_", StTrhgcd = "HA_", StTickSize = 0.0005M, StTickValue = 2000M, StFee = 0M, Currency = "KRW", OrderMode = "contracts" },
    ];

    /// <summary>
    /// Starting prices keyed by StCode. BasePrice reads this table, and GenerateCandles reads it
    /// through BasePrice.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> BasePrices = new Dictionary<string, decimal>
    {
        ["ES"] = 5945.00M,
        ["NQ"] = 21450.00M,
        ["YM"] = 44120M,
        ["VIX"] = 15.40M,
        ["6E"] = 1.08450M,
        ["6J"] = 0.0064850M,
        ["GC"] = 2652.40M,
        ["SI"] = 31.250M,
        ["CL"] = 72.45M,
        ["NG"] = 3.125M,
        ["ZS"] = 992.50M,
        ["ZC"] = 442.25M,
        ["KE"] = 185.400M,
        ["BTC"] = 111_004_000M,
        ["207940"] = 850_000M,
    };

    /// <summary>
    /// Any code not in the table, including an empty string, gets 1000 instead of throwing.
    /// </summary>
    public static decimal BasePrice(string stCode)
        => BasePrices.TryGetValue(stCode, out var p) ? p : 1000M;

    /// <summary>
    /// Takes the reciprocal of StTickSize, so ES (4) gives 0.25, 6E (20000) gives 0.00005 and BTC
    /// (0.001) gives 1000. A StTickSize of zero throws DivideByZeroException because the division
    /// is done in decimal.
    /// </summary>
    public static decimal TickSizeOf(StockInfo stock) =>
        1M / stock.StTickSize;

    /// <summary>
    /// This is a List and not a read-only view, so callers can add or remove positions at run time.
    /// EntryTime is set from DateTime.Now when the class initializes.
    /// </summary>
    public static List<MockPosition> Positions { get; } =
    [
        new MockPosition
        {
            // For ES: AvgPrice 5930 against CurrentPrice 5945 is a 15-point gain. ProfitLoss is
            // stored as a fixed figure and is not calculated from these fields.
            StCode = "ES",
            StName = "S&P500미니",
            IsBuy = true,
            Quantity = 1M,
            AvgPrice = 5930.00M,
            CurrentPrice = 5945.00M,
            ProfitLoss = 375_000M,
            OrderCode = "MOCK-P001",
            EntryTime = DateTime.Now.AddHours(-2),
        },
        new MockPosition
        {
            StCode = "CL",
            StName = "WTI",
            IsBuy = false,
            Quantity = 2M,
            AvgPrice = 72.90M,
            CurrentPrice = 72.45M,
            ProfitLoss = 90_000M,
            OrderCode = "MOCK-P002",
            EntryTime = DateTime.Now.AddMinutes(-40),
        },
    ];

    /// <summary>
    /// Entries run newest first: today from 14:58 back to 09:12, then one, two, four and six days
    /// earlier. Times are offsets from DateTime.Today taken when the class initializes.
    /// </summary>
    public static IReadOnlyList<MockTradeEntry> Trades { get; } =
    [
        new MockTradeEntry { Time = DateTime.Today.AddHours(14).AddMinutes(58), StName = "금", IsBuy = true, Quantity = 1M, Price = 2648.00M, ProfitLoss = 44_000M, OrderCode = "MOCK-T005", OrderPrice = 2648.00M, Commission = 1_000M, TotalProfitLoss = 161_500M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_161_500M },
        new MockTradeEntry { Time = DateTime.Today.AddHours(13).AddMinutes(22), StName = "나스닥100미니", IsBuy = false, Quantity = 2M, Price = 21380.00M, ProfitLoss = -120_000M, OrderCode = "MOCK-T004", IsMarket = true, OrderPrice = 21380.00M, Commission = 2_000M, TotalProfitLoss = 117_500M, ReceptionStatus = "체결완료", TreatyCount = 2M, Balance = 50_117_500M },
        new MockTradeEntry { Time = DateTime.Today.AddHours(11).AddMinutes(5), StName = "나스닥100미니", IsBuy = true, Quantity = 2M, Price = 21410.00M, ProfitLoss = 0M, OrderCode = "MOCK-T003", OrderPrice = 21410.00M, Commission = 2_000M, TotalProfitLoss = 237_500M, Overnight = 1, ReceptionStatus = "체결완료", TreatyCount = 2M, Balance = 50_239_500M },
        new MockTradeEntry { Time = DateTime.Today.AddHours(10).AddMinutes(41), StName = "S&P500미니", IsBuy = false, Quantity = 1M, Price = 5941.50M, ProfitLoss = 237_500M, OrderCode = "MOCK-T002", OrderPrice = 5941.50M, Commission = 1_000M, TotalProfitLoss = 237_500M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_237_500M },
        new MockTradeEntry { Time = DateTime.Today.AddHours(9).AddMinutes(12), StName = "S&P500미니", IsBuy = true, Quantity = 1M, Price = 5932.00M, ProfitLoss = 0M, OrderCode = "MOCK-T001", OrderPrice = 5932.00M, Commission = 1_000M, TotalProfitLoss = 0M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_000_000M },
        new MockTradeEntry { Time = DateTime.Today.AddDays(-1).AddHours(15).AddMinutes(30), StName = "WTI", IsBuy = false, Quantity = 1M, Price = 72.60M, ProfitLoss = 85_000M, OrderCode = "MOCK-T010", OrderPrice = 72.60M, Commission = 1_000M, TotalProfitLoss = 85_000M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_085_000M },
        new MockTradeEntry { Time = DateTime.Today.AddDays(-1).AddHours(10).AddMinutes(5), StName = "WTI", IsBuy = true, Quantity = 1M, Price = 72.20M, ProfitLoss = 0M, OrderCode = "MOCK-T009", OrderPrice = 72.20M, Commission = 1_000M, TotalProfitLoss = 0M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_000_000M },
        new MockTradeEntry { Time = DateTime.Today.AddDays(-2).AddHours(14).AddMinutes(47), StName = "금", IsBuy = true, Quantity = 1M, Price = 2631.50M, ProfitLoss = -65_000M, OrderCode = "MOCK-T008", IsMarket = true, OrderPrice = 2631.50M, Commission = 1_000M, TotalProfitLoss = -65_000M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 49_935_000M },
        new MockTradeEntry { Time = DateTime.Today.AddDays(-4).AddHours(11).AddMinutes(18), StName = "나스닥100미니", IsBuy = true, Quantity = 1M, Price = 21280.00M, ProfitLoss = 152_000M, OrderCode = "MOCK-T007", OrderPrice = 21280.00M, Commission = 1_000M, TotalProfitLoss = 152_000M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 50_152_000M },
        new MockTradeEntry { Time = DateTime.Today.AddDays(-6).AddHours(9).AddMinutes(55), StName = "S&P500미니", IsBuy = false, Quantity = 1M, Price = 5918.00M, ProfitLoss = -48_000M, OrderCode = "MOCK-T006", OrderPrice = 5918.00M, Commission = 1_000M, TotalProfitLoss = -48_000M, ReceptionStatus = "체결완료", TreatyCount = 1M, Balance = 49_952_000M },
    ];

    /// <summary>
    /// The two deposits in CashEntries, 30,000,000 and 20,000,000, add up to this amount.
    /// </summary>
    public const decimal Deposit = 50_000_000M;
    public const string AccountNumber = "000-12345-01";

    /// <summary>
    /// Two completed deposits and one withdrawal still marked as requested, placed at fixed offsets
    /// before today.
    /// </summary>
    public static IReadOnlyList<MockCashEntry> CashEntries { get; } =
    [
        new MockCashEntry { Time = DateTime.Today.AddDays(-4).AddHours(10), IsDeposit = true, Amount = 30_000_000M, StatusText = "처리완료" },
        new MockCashEntry { Time = DateTime.Today.AddDays(-2).AddHours(14), IsDeposit = true, Amount = 20_000_000M, StatusText = "처리완료" },
        new MockCashEntry { Time = DateTime.Today.AddDays(-1).AddHours(16), IsDeposit = false, Amount = 1_000_000M, StatusText = "요청중" },
    ];

    /// <summary>
    /// The two orders use different fee shapes: the first is "flat" and sets FeeKrw, the second is
    /// "percent" and sets FeeRate. Each leaves the other fee field unset.
    /// </summary>
    public static IReadOnlyList<OvernightOrder> OvernightOrders { get; } =
    [
        new OvernightOrder
        {
            // Jongmok holds the same code as StCode in Stocks, here NQ.
            Jongmok = "NQ",
            StName = "나스닥100미니",
            Status = 4,
            OrderPrice = 21380.00M,
            OrderCount = 2M,
            Gubun = 2,
            OrderCode = "OV00000001",
            FeeType = "flat",
            FeeKrw = 3_000M,
            PointValue = 20M,
            Currency = "USD",
        },
        new OvernightOrder
        {
            Jongmok = "GC",
            StName = "금",
            Status = 4,
            OrderPrice = 2660.50M,
            OrderCount = 1M,
            Gubun = 1,
            OrderCode = "OV00000002",
            FeeType = "percent",
            FeeRate = 0.01M,
            PointValue = 100M,
            Currency = "USD",
        },
    ];

    /// <summary>
    /// Timestamps are text built from today's UTC date plus fixed offsets. In the format string, T
    /// and Z are copied literally. The messages alternate between the "test" and "admin" senders.
    /// </summary>
    public static IReadOnlyList<ChatMessageEntry> ChatHistory { get; } =
    [
        new ChatMessageEntry { Id = 1, Sender = "test", Content = "출금 신청했는데 언제 처리되나요?", Timestamp = DateTime.UtcNow.Date.AddDays(-1).AddHours(3).ToString("yyyy-MM-ddTHH:mm:ssZ") },
        new ChatMessageEntry { Id = 2, Sender = "admin", Content = "안녕하세요, 고객님. 출금은 확인 후 순차 처리되며 보통 1영업일 이내에 완료됩니다.", Timestamp = DateTime.UtcNow.Date.AddDays(-1).AddHours(3).AddMinutes(12).ToString("yyyy-MM-ddTHH:mm:ssZ") },
        new ChatMessageEntry { Id = 3, Sender = "test", Content = "오버나잇 수수료는 어떻게 계산되나요?", Timestamp = DateTime.UtcNow.Date.AddHours(0).AddMinutes(15).ToString("yyyy-MM-ddTHH:mm:ssZ") },
        new ChatMessageEntry { Id = 4, Sender = "admin", Content = "종목별로 정액 또는 명목가치의 일정 비율로 부과됩니다. 자세한 기준은 오버나잇 패널의 예상수수료를 참고해 주세요.", Timestamp = DateTime.UtcNow.Date.AddHours(0).AddMinutes(21).ToString("yyyy-MM-ddTHH:mm:ssZ") },
    ];

    /// <summary>
    /// Ids are listed in descending order, newest first, and each Id has a body in NoticeContents.
    /// </summary>
    public static IReadOnlyList<Notice> Notices { get; } =
    [
        new Notice { Id = 3, Subject = "오버나잇 수수료 정책 변경 안내", AddTime = DateTime.UtcNow.Date.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ") },
        new Notice { Id = 2, Subject = "시스템 점검 안내 (이번 주 토요일 02:00~04:00)", AddTime = DateTime.UtcNow.Date.AddDays(-2).AddHours(6).ToString("yyyy-MM-ddTHH:mm:ssZ") },
        new Notice { Id = 1, Subject = "신규 종목 상장 안내 — 국내주식 삼성바이오로직스", AddTime = DateTime.UtcNow.Date.AddDays(-5).AddHours(2).ToString("yyyy-MM-ddTHH:mm:ssZ") },
    ];

    /// <summary>
    /// Bodies keyed by Notice.Id. The raw string literals drop the indentation of their closing
    /// quotes, so each body starts at column zero.
    /// </summary>
    public static IReadOnlyDictionary<int, string> NoticeContents { get; } = new Dictionary<int, string>
    {
        [3] = """
        안녕하세요.

        2026년 11월 1일부터 오버나잇 수수료 정책이 아래와 같이 변경됩니다.

        - 정액 수수료 종목: 계약당 3,000원 → 3,300원
        - 정률 수수료 종목: 명목가치의 0.01% (기존과 동일)

        자세한 내용은 상담센터로 문의해 주세요.
        """,
        [2] = """
        서비스 안정화를 위한 정기 점검이 예정되어 있습니다.

        - 일시: 이번 주 토요일 02:00 ~ 04:00 (약 2시간)
        - 영향: 점검 시간 동안 로그인 및 주문이 일시 중단됩니다.

        이용에 불편을 드려 죄송합니다.
        """,
        [1] = """
        국내주식 신규 종목이 상장되었습니다.

        - 종목명: 삼성바이오로직스 (207940)
        - 호가단위: 2,000원

        관심종목에서 바로 조회할 수 있습니다.
        """,
    };

    /// <summary>
    /// Convenience overload that makes the series end at the current local time.
    /// </summary>
    public static List<MockCandle> GenerateCandles(string stCode, int count, TimeSpan interval) =>
        GenerateCandles(stCode, count, interval, DateTime.Now);

    /// <summary>
    /// Produces a random walk of count candles ending at end. Each call gives different values
    /// because it draws from Random.Shared.
    /// </summary>
    public static List<MockCandle> GenerateCandles(string stCode, int count, TimeSpan interval, DateTime end)
    {
        var price = (double)BasePrice(stCode);
        // Volatility is fixed from the starting price and does not follow the walk. For ES, 5945 ×
        // 0.002 = 11.89, so each close lands within ±11.89 of its open and each wick reaches up to
        // 5.945 past the body.
        var volatility = price * 0.002;
        // Candle i starts at start + interval·i, so the last candle starts at end − interval and
        // closes at end. A count of zero returns an empty list, and a negative count makes the
        // List constructor throw.
        var start = end - interval * count;
        var list = new List<MockCandle>(count);

        for (var i = 0; i < count; i++)
        {
            var open = price;
            // NextDouble is in [0,1), so (n − 0.5)·2 falls in [−1,1) and scales the volatility in
            // both directions.
            var close = open + (Random.Shared.NextDouble() - 0.5) * 2 * volatility;
            // Taking the max or min of open and close first keeps high ≥ max(open, close) and low
            // ≤ min(open, close) for every candle.
            var high = Math.Max(open, close) + Random.Shared.NextDouble() * volatility * 0.5;
            var low = Math.Min(open, close) - Random.Shared.NextDouble() * volatility * 0.5;
            // Volume falls in [500, 5000) and does not depend on the price movement.
            var volume = 500 + Random.Shared.NextDouble() * 4500;

            list.Add(new MockCandle
            {
                Ohlc = new OHLC(open, high, low, close, start + interval * i, interval),
                Volume = volume,
            });

            // Each new open is the previous close, so the candles join without gaps.
            price = close;
        }

        return list;
    }
}

/// <summary>
/// One generated bar: a ScottPlot OHLC, which carries the time span, plus a separate volume value.
/// </summary>
public sealed class MockCandle
{
    public required OHLC Ohlc { get; set; }
    public required double Volume { get; set; }
}
