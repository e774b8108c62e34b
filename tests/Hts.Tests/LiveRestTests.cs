/*
 * Runs each REST job of HtsApiClient against the in-process server after signing in, checking that
 * what one call writes, another call reads back. Every test starts its own server and signs in to
 * it.
 */
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.Tests;

/// <summary>Each REST job through HtsApiClient against the stand-in backend, signed in as "demo".</summary>
public sealed class LiveRestTests
{
    [Fact]
    public async Task OrderPlacedThenListed()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();
        var api = server.Api;

        // The limit order is only accepted, so GetUnexecutedAsync later finds exactly one open
        // order. The market order fills and becomes the only position.
        var accepted = await api.PlaceLimitOrderAsync(new LimitOrderRequest { StockCode = "ES", Price = "5900.25", Quantity = 1, Gbn = 2 });
        var filled = await api.PlaceMarketOrderAsync(new MarketOrderRequest { StockCode = "ES", Quantity = "2", Gbn = 2 });

        Assert.Contains("접수", accepted);
        Assert.Contains("체결", filled);
        var orders = await api.GetMyOrdersAsync();
        Assert.Contains(orders, o => o.Status == 1 && o.OrderPrice == 5900.25m && o.Jongmok == "ES");
        Assert.Single(await api.GetUnexecutedAsync("ES"));
        var position = Assert.Single(await api.GetPositionsAsync());
        // Net quantity 2 comes from the two-lot market buy. The average price 5945 is the fill
        // price the server gave.
        Assert.Equal(("ES", 2m, 5945m), (position.StCode, position.NetQty, position.AvgPrice));
        // The trade search takes from and to dates as yyyy-MM-dd strings. Using today for both
        // ends limits the search to the fill made above.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Single(await api.SearchTradesAsync(today, today));
    }

    [Fact]
    public async Task CashRequestThenHistory()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();

        Assert.Contains("입금", await server.Api.RequestCashAsync(1, 1_000_000));
        // This withdrawal asks for more than is available. The failure body's message becomes
        // ApiException.Message, and the refused request does not show up in the history checked
        // next.
        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Api.RequestCashAsync(2, 999_000_000));
        Assert.Equal("출금 가능 금액을 초과했습니다.", ex.Message);

        var entry = Assert.Single(await server.Api.GetCashHistoryAsync());
        // The single history entry matches the accepted deposit's type code and amount, with
        // status 0.
        Assert.Equal((1, 1_000_000m, 0), (entry.Gubun, entry.RequestAmount, entry.Status));
    }

    [Fact]
    public async Task SettingsPutThenGotBack()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();

        await server.Api.UpdateUserSettingsAsync(new UserSettings { AutoOv = true, OrderConfirmBuy = false });
        var settings = await server.Api.GetUserSettingsAsync();

        // Both differ from the data file's defaults.
        Assert.True(settings.AutoOv);
        Assert.False(settings.OrderConfirmBuy);
    }

    [Fact]
    public async Task NoticesListedAndOneRead()
    {
        await using var server = await (await LiveServer.StartAsync()).LoginAsync();

        var notices = await server.Api.GetNoticesAsync();
        // Reads the first listed notice by its Id. The detail must match its subject and carry
        // contents.
        var detail = await server.Api.GetNoticeAsync(notices[0].Id);

        Assert.Equal(2, notices.Count);
        Assert.Equal(notices[0].Subject, detail.Subject);
        Assert.False(string.IsNullOrEmpty(detail.Contents));
    }
}
