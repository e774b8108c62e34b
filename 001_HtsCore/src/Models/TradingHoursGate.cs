using System.Globalization;

namespace Hts.Core.Models;

/// <summary>
/// 종목이 가진 거래 시간·요일·휴장일로 지금 주문할 수 있는지 판단한다. 시각은 한국 시간(UTC+9) 기준.
/// </summary>
public static class TradingHoursGate
{
    private static readonly TimeSpan Kst = TimeSpan.FromHours(9);
    private static readonly string[] DayNames = ["일", "월", "화", "수", "목", "금", "토"];

    /// <summary>
    /// Null when trading is open, else the reason shown to the user. A stock that carries no hours,
    /// days or holidays is always open.
    /// </summary>
    public static string? Check(StockInfo stock, DateTime utcNow) => Evaluate(stock, utcNow) switch
    {
        TradingGateBlock.None => null,
        TradingGateBlock.NotTradingDay => "거래일이 아닙니다.",
        TradingGateBlock.InvalidHoursConfig => "거래시간 설정이 올바르지 않습니다.",
        TradingGateBlock.OutsideHours => "거래시간이 아닙니다.",
        TradingGateBlock.FullHoliday => "휴장일입니다.",
        _ => "조기 종료되었습니다.",
    };

    /// <summary>"08:00~07:00", or "" when the stock carries no hours.</summary>
    public static string HoursText(StockInfo stock) =>
        stock.TradeStart is null && stock.TradeEnd is null ? string.Empty : $"{stock.TradeStart}~{stock.TradeEnd}";

    /// <summary>"월화수목금", or "매일" when the stock carries no days.</summary>
    public static string DaysText(StockInfo stock) =>
        string.IsNullOrEmpty(stock.TradeDays)
            ? "매일"
            : string.Concat(stock.TradeDays.Where(c => c is >= '0' and <= '6').Select(c => DayNames[c - '0']));

    private static TradingGateBlock Evaluate(StockInfo stock, DateTime utcNow)
    {
        var now = utcNow + Kst;
        var time = now.TimeOfDay;
        var sessionDate = now.Date;
        TimeSpan start = TimeSpan.Zero, end = TimeSpan.Zero;
        var hasHours = stock.TradeStart is not null || stock.TradeEnd is not null;
        if (hasHours)
        {
            if (!TryParseTime(stock.TradeStart, out start) || !TryParseTime(stock.TradeEnd, out end))
                return TradingGateBlock.InvalidHoursConfig;
            // A session that runs past midnight belongs, after midnight, to the previous day.
            if (end <= start && time < end)
                sessionDate = sessionDate.AddDays(-1);
        }

        var dateText = sessionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (stock.Holidays?.Contains(dateText) == true)
            return TradingGateBlock.FullHoliday;
        if (!string.IsNullOrEmpty(stock.TradeDays) && !stock.TradeDays.Contains((char)('0' + (int)sessionDate.DayOfWeek)))
            return TradingGateBlock.NotTradingDay;
        if (!hasHours)
            return TradingGateBlock.None;

        var open = end <= start ? time >= start || time < end : time >= start && time < end;
        if (!open)
            return TradingGateBlock.OutsideHours;

        var early = stock.EarlyCloses?.FirstOrDefault(e => e.StartsWith(dateText, StringComparison.Ordinal));
        if (early is not null)
        {
            if (!TryParseTime(early[dateText.Length..].Trim(), out var close))
                return TradingGateBlock.InvalidHoursConfig;
            // The early close is measured on the session's own clock, so after midnight it has passed
            // the start of the next calendar day.
            var elapsed = now - (sessionDate + start);
            var closeElapsed = close >= start ? close - start : close + TimeSpan.FromDays(1) - start;
            if (elapsed >= closeElapsed)
                return TradingGateBlock.EarlyClose;
        }
        return TradingGateBlock.None;
    }

    private static bool TryParseTime(string? text, out TimeSpan time) =>
        TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out time);
}
