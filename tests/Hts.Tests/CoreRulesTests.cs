/*
 * Checks core rules without any network: TradingHoursGate.Check returns null when trading is
 * allowed or else a message giving the reason, and PriceFormatHelper picks a display format and a
 * decimal count from a tick size. The Stock helper builds one StockInfo whose session runs past
 * midnight and which lists one holiday and one early close, so each gate case changes only the
 * moment being tested.
 */
using Hts.Core.Models;

namespace Hts.Tests;

public sealed class CoreRulesTests
{
    /// <summary>
    /// By default the session runs from 08:00 to 07:00 the next morning, so an end earlier than the
    /// start means the session crosses midnight. Each parameter can be overridden to test bad
    /// settings.
    /// </summary>
    private static StockInfo Stock(string? start = "08:00", string? end = "07:00", string? days = "12345") => new()
    {
        StCode = "ES", StName = "S&P500미니", TradeStart = start, TradeEnd = end, TradeDays = days,
        Holidays = ["2026-12-25"], EarlyCloses = ["2026-12-24 03:00"],
    };

    // Korean time is UTC+9: 00:00 UTC is 09:00 KST.
    [Theory]
    [InlineData("2026-12-14T00:00:00Z", null)]                        // Monday 09:00
    [InlineData("2026-12-14T21:59:00Z", null)]                        // Tuesday 06:59, Monday's session
    [InlineData("2026-12-14T22:30:00Z", "거래시간이 아닙니다.")]      // Tuesday 07:30
    [InlineData("2026-12-13T00:00:00Z", "거래일이 아닙니다.")]        // Sunday
    [InlineData("2026-12-25T00:00:00Z", "휴장일입니다.")]
    [InlineData("2026-12-24T19:00:00Z", "조기 종료되었습니다.")]      // 04:00 on the 25th; the 24th's session closed at 03:00
    public void GateAnswersFromHoursDaysAndHolidays(string utc, string? expected)
    {
        // AdjustToUniversal keeps the parsed Z time in UTC, so the gate's own conversion to Korean
        // time is what gets tested.
        var now = DateTime.Parse(utc, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        Assert.Equal(expected, TradingHoursGate.Check(Stock(), now));
    }

    [Fact]
    public void GateIsOpenWithoutHoursAndRejectsBadHours()
    {
        // A StockInfo with no hours set passes the gate at any time. A start that is not in HH:mm
        // form gives the settings error rather than a closed-market message.
        Assert.Null(TradingHoursGate.Check(new StockInfo { StCode = "X", StName = "X" }, DateTime.UtcNow));
        Assert.Equal("거래시간 설정이 올바르지 않습니다.", TradingHoursGate.Check(Stock(start: "8시"), DateTime.UtcNow));
    }

    [Fact]
    public void PriceFormatFollowsTickStep()
    {
        Assert.Equal("N2", PriceFormatHelper.ForTickSize(4m));      // whole tick size: 0.25 steps
        Assert.Equal("N0", PriceFormatHelper.ForTickSize(0.001m));  // fractional tick size: 1000 steps
        Assert.Equal(6, PriceFormatHelper.DecimalsForTickSize(200000m));
    }
}
