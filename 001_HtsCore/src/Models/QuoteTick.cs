/*
 * Parse turns one realtime JSON frame into a QuoteTick. It reads the header's tr_cd and tr_key,
 * takes the body symbol as the key for GSC and GSH, and deserializes the body as a PriceTickBody
 * or an OrderBookBody depending on which code set holds tr_cd. The body classes accept numbers
 * sent as strings. Their canonical properties fall back across differently named JSON aliases.
 * QuoteSnapshotDto is a separate flat snapshot keyed by stock code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// One parsed frame from the eBest realtime feed.
/// Callers pair a <see cref="Price"/> with an <see cref="OrderBook"/>
/// per <see cref="TrKey"/> themselves.
/// </summary>
public sealed class QuoteTick
{
    /// <summary>
    /// Raw tr_cd from the frame header; it also decides which body property is set.
    /// </summary>
    public required string TrCode { get; init; }

    /// <summary>
    /// Trimmed header tr_key, or empty when absent; for GSC and GSH it is the body symbol instead.
    /// </summary>
    public required string TrKey { get; init; }

    /// <summary>Set for OVC, FC0, S3_, K3_, GSC, UPB, BNC.</summary>
    public PriceTickBody? Price { get; init; }

    /// <summary>Set for OVH, FH0, H1_, HA_, GSH, UBH, BNH.</summary>
    public OrderBookBody? OrderBook { get; init; }

    // GSC/GSH take the symbol from the body when present. Everything else keys by header.
    private static readonly HashSet<string> PriceTrCodes =     ["OVC", "FC0", "S3_", "K3_", "GSC", "UPB", "BNC"];
    /// <summary>
    /// The two sets are disjoint, so a frame fills at most one of Price and OrderBook.
    /// </summary>
    private static readonly HashSet<string> OrderBookTrCodes = ["OVH", "FH0", "H1_", "HA_", "GSH", "UBH", "BNH"];

    /// <summary>
    /// Returns null when header, tr_cd or body is missing, or when tr_cd is in neither set;
    /// malformed JSON throws from JsonDocument.Parse instead.
    /// </summary>
    public static QuoteTick? Parse(string json)
    {
        // The document is disposed when Parse returns, so bodies are deserialized into objects
        // here rather than kept as JsonElements.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A JSON null tr_cd fails the pattern and returns null, while a numeric tr_cd makes
        // GetString throw.
        if (!root.TryGetProperty("header", out var header) ||
            !header.TryGetProperty("tr_cd", out var trCodeEl) ||
            trCodeEl.GetString() is not { } trCode ||
            !root.TryGetProperty("body", out var bodyEl))
            return null;

        // Trim turns a padded key such as "ABC     " into "ABC"; a missing or null tr_key becomes
        // an empty string.
        var trKey = header.TryGetProperty("tr_key", out var k) ? k.GetString()?.Trim() ?? "" : "";
        // Only a non-empty string symbol inside an object body replaces the header key; an empty
        // symbol keeps the header key.
        if ((trCode is "GSC" or "GSH") && bodyEl.ValueKind == JsonValueKind.Object &&
            bodyEl.TryGetProperty("symbol", out var sym) && sym.GetString() is { Length: > 0 } symbol)
            trKey = symbol;

        // A body of JSON null deserializes to null, so a tick can carry neither Price nor
        // OrderBook.
        if (PriceTrCodes.Contains(trCode))
            return new QuoteTick { TrCode = trCode, TrKey = trKey, Price = bodyEl.Deserialize<PriceTickBody>() };
        if (OrderBookTrCodes.Contains(trCode))
            return new QuoteTick { TrCode = trCode, TrKey = trKey, OrderBook = bodyEl.Deserialize<OrderBookBody>() };
        return null;
    }
}

/// <summary>Last-trade fields. Values may arrive as JSON strings or numbers — accept both.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class PriceTickBody
{
    // Sources use different alias sets; the canonical properties below pick the first one present.
    [JsonPropertyName("curpr")]   public decimal? CurPrice { get; set; }
    [JsonPropertyName("ydiffpr")] public decimal? YDiffPrice { get; set; }
    [JsonPropertyName("chgrate")] public decimal? ChangeRate { get; set; }
    [JsonPropertyName("ydiffSign")] public string? YDiffSign { get; set; }

    /// <summary>
    /// Second alias set; each canonical property below uses these only when the first set's value
    /// is null.
    /// </summary>
    [JsonPropertyName("price")] public decimal? Price { get; set; }
    [JsonPropertyName("change")] public decimal? Change { get; set; }
    [JsonPropertyName("drate")] public decimal? DRate { get; set; }
    [JsonPropertyName("sign")] public string? Sign { get; set; }

    [JsonPropertyName("diff")] public decimal? Diff { get; set; }
    [JsonPropertyName("rate")] public decimal? OsRate { get; set; }

    [JsonPropertyName("open")] public decimal? Open { get; set; }
    [JsonPropertyName("high")] public decimal? High { get; set; }
    [JsonPropertyName("low")] public decimal? Low { get; set; }

    [JsonPropertyName("volume")] public decimal? Volume { get; set; }
    [JsonPropertyName("totq")] public decimal? TotalQuantity { get; set; }

    // Canonical names. YDiff (not YDiffPrice) keeps a derived property off the ydiff* JSON alias space.
    public decimal? CurrentPrice => CurPrice ?? Price;
    /// <summary>
    /// Precedence example: with chgrate absent, drate 1.5 and rate 2.0, Rate is 1.5.
    /// </summary>
    public decimal? Rate => ChangeRate ?? DRate ?? OsRate;
    public decimal? YDiff => YDiffPrice ?? Change ?? Diff;
    /// <summary>
    /// Prefers totq over volume, so AccVolume can differ from the Volume property when both keys
    /// arrive.
    /// </summary>
    public decimal? AccVolume => TotalQuantity ?? Volume;
    public string? DirectionSign => YDiffSign ?? Sign;
    /// <summary>
    /// True only when the chosen sign string is exactly "2"; a null sign or any other value counts
    /// as not up.
    /// </summary>
    public bool IsUp => DirectionSign == "2";
}

/// <summary>Top-5 ladder.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class OrderBookBody
{
    /// <summary>
    /// Five offer levels, then five bid levels, each with price, remain and count. Every field
    /// stays null when its key is absent, and string numbers parse through the class-level
    /// attribute.
    /// </summary>
    [JsonPropertyName("offerho1")] public decimal? OfferPrice1 { get; set; }
    [JsonPropertyName("offerrem1")] public decimal? OfferRemain1 { get; set; }
    [JsonPropertyName("offerno1")] public decimal? OfferCount1 { get; set; }
    [JsonPropertyName("offerho2")] public decimal? OfferPrice2 { get; set; }
    [JsonPropertyName("offerrem2")] public decimal? OfferRemain2 { get; set; }
    [JsonPropertyName("offerno2")] public decimal? OfferCount2 { get; set; }
    [JsonPropertyName("offerho3")] public decimal? OfferPrice3 { get; set; }
    [JsonPropertyName("offerrem3")] public decimal? OfferRemain3 { get; set; }
    [JsonPropertyName("offerno3")] public decimal? OfferCount3 { get; set; }
    [JsonPropertyName("offerho4")] public decimal? OfferPrice4 { get; set; }
    [JsonPropertyName("offerrem4")] public decimal? OfferRemain4 { get; set; }
    [JsonPropertyName("offerno4")] public decimal? OfferCount4 { get; set; }
    [JsonPropertyName("offerho5")] public decimal? OfferPrice5 { get; set; }
    [JsonPropertyName("offerrem5")] public decimal? OfferRemain5 { get; set; }
    [JsonPropertyName("offerno5")] public decimal? OfferCount5 { get; set; }
    [JsonPropertyName("bidho1")] public decimal? BidPrice1 { get; set; }
    [JsonPropertyName("bidrem1")] public decimal? BidRemain1 { get; set; }
    [JsonPropertyName("bidno1")] public decimal? BidCount1 { get; set; }
    [JsonPropertyName("bidho2")] public decimal? BidPrice2 { get; set; }
    [JsonPropertyName("bidrem2")] public decimal? BidRemain2 { get; set; }
    [JsonPropertyName("bidno2")] public decimal? BidCount2 { get; set; }
    [JsonPropertyName("bidho3")] public decimal? BidPrice3 { get; set; }
    [JsonPropertyName("bidrem3")] public decimal? BidRemain3 { get; set; }
    [JsonPropertyName("bidno3")] public decimal? BidCount3 { get; set; }
    [JsonPropertyName("bidho4")] public decimal? BidPrice4 { get; set; }
    [JsonPropertyName("bidrem4")] public decimal? BidRemain4 { get; set; }
    [JsonPropertyName("bidno4")] public decimal? BidCount4 { get; set; }
    [JsonPropertyName("bidho5")] public decimal? BidPrice5 { get; set; }
    [JsonPropertyName("bidrem5")] public decimal? BidRemain5 { get; set; }
    [JsonPropertyName("bidno5")] public decimal? BidCount5 { get; set; }
}

/// <summary>
/// Quote snapshot for a single stock code.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class QuoteSnapshotDto
{
    /// <summary>
    /// StCode is required, so deserializing a snapshot without stCode throws; the price fields are
    /// nullable, and Stale defaults to false.
    /// </summary>
    [JsonPropertyName("stCode")]
    public required string StCode { get; set; }

    [JsonPropertyName("curpr")]
    public decimal? CurPrice { get; set; }

    [JsonPropertyName("rate")]
    public decimal? Rate { get; set; }

    [JsonPropertyName("ydiffpr")]
    public decimal? YDiffPrice { get; set; }

    [JsonPropertyName("sign")]
    public string? Sign { get; set; }

    [JsonPropertyName("open")]
    public decimal? Open { get; set; }

    [JsonPropertyName("high")]
    public decimal? High { get; set; }

    [JsonPropertyName("low")]
    public decimal? Low { get; set; }

    [JsonPropertyName("volume")]
    public decimal? Volume { get; set; }

    /// <summary>
    /// AsOf is kept as the raw string, not parsed into a date.
    /// </summary>
    [JsonPropertyName("asOf")]
    public string? AsOf { get; set; }

    [JsonPropertyName("stale")]
    public bool Stale { get; set; }
}
