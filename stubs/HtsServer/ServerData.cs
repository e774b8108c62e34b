// Part of the HtsServer stand-in for the trading backend: the seed data read from hts-data.json.
using System.Text.Json.Serialization;
using Hts.Core.Models;

namespace Hts.Server;

/// <summary>
/// 대역 서버의 초기 데이터(hts-data.json): 사용자·종목·환율·거래 설정·공지.
/// </summary>
public sealed class ServerData
{
    [JsonPropertyName("users")]
    public List<UserSeed> Users { get; set; } = [];

    [JsonPropertyName("exchangeRate")]
    public ExchangeRate ExchangeRate { get; set; } = new();

    [JsonPropertyName("tradeConfig")]
    public TradeConfig TradeConfig { get; set; } = new();

    /// <summary>Overnight fee in percent of the position's KRW value.</summary>
    [JsonPropertyName("overnightFeeRate")]
    public decimal OvernightFeeRate { get; set; }

    [JsonPropertyName("defaultSettings")]
    public UserSettings DefaultSettings { get; set; } = new();

    [JsonPropertyName("notices")]
    public List<NoticeDetail> Notices { get; set; } = [];

    [JsonPropertyName("stocks")]
    public List<StockSeed> Stocks { get; set; } = [];
}

/// <summary>
/// 초기 사용자 한 명.
/// </summary>
public sealed class UserSeed
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = null!;

    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("userLevel")]
    public int UserLevel { get; set; }

    [JsonPropertyName("accountNo")]
    public string? AccountNo { get; set; }

    /// <summary>Starting deposit in KRW.</summary>
    [JsonPropertyName("point")]
    public decimal Point { get; set; }
}

/// <summary>
/// 초기 종목 한 개: 종목 정보와 현재가·전일 종가.
/// </summary>
public sealed class StockSeed
{
    [JsonPropertyName("info")]
    public StockInfo Info { get; set; } = null!;

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("prevClose")]
    public decimal PrevClose { get; set; }
}
