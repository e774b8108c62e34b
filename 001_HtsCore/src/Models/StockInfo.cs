using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 종목 기본 정보(종목 목록의 한 행).
/// </summary>
public sealed class StockInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("stCode")]
    public string StCode { get; set; } = null!;

    [JsonPropertyName("stName")]
    public string StName { get; set; } = null!;

    /// <summary>
    /// Optional display name that overrides StName on screen.
    /// </summary>
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// One of <see cref="MarketTypes"/>; a row without it is a futures contract.
    /// </summary>
    [JsonPropertyName("marketType")]
    public string MarketType { get; set; } = MarketTypes.Futures;

    /// <summary>Realtime price channel code (tr_cd).</summary>
    [JsonPropertyName("stTrchcd")]
    public string? StTrchcd { get; set; }

    /// <summary>Realtime order-book channel code (tr_cd).</summary>
    [JsonPropertyName("stTrhgcd")]
    public string? StTrhgcd { get; set; }

    /// <summary>
    /// Ticks per price unit; the price step is its reciprocal (4 gives 0.25).
    /// </summary>
    [JsonPropertyName("stTickSize")]
    public decimal StTickSize { get; set; }

    /// <summary>Value of one tick in the quote currency.</summary>
    [JsonPropertyName("stTickValue")]
    public decimal StTickValue { get; set; }

    [JsonPropertyName("stFee")]
    public decimal StFee { get; set; }

    /// <summary>Quote currency (USD, HKD, KRW); null means USD.</summary>
    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    /// <summary>"amount" orders by KRW amount, "contracts" by quantity.</summary>
    [JsonPropertyName("orderMode")]
    public string? OrderMode { get; set; }

    /// <summary>
    /// Session start and end as "HH:mm" in Korean time; an end at or before the start runs past
    /// midnight. Both null means the stock trades at all hours.
    /// </summary>
    [JsonPropertyName("tradeStart")]
    public string? TradeStart { get; set; }

    [JsonPropertyName("tradeEnd")]
    public string? TradeEnd { get; set; }

    /// <summary>
    /// Trading days of the week as digits, 0 = Sunday ... 6 = Saturday ("12345" = Mon-Fri); null
    /// means every day.
    /// </summary>
    [JsonPropertyName("tradeDays")]
    public string? TradeDays { get; set; }

    /// <summary>Session dates ("yyyy-MM-dd") that are closed all day.</summary>
    [JsonPropertyName("holidays")]
    public List<string>? Holidays { get; set; }

    /// <summary>Session dates that close early, as "yyyy-MM-dd HH:mm" (the early close time).</summary>
    [JsonPropertyName("earlyCloses")]
    public List<string>? EarlyCloses { get; set; }

    /// <summary>
    /// The name to show: DisplayName when set, else StName.
    /// </summary>
    [JsonIgnore]
    public string EffectiveName => string.IsNullOrWhiteSpace(DisplayName) ? StName : DisplayName;
}
