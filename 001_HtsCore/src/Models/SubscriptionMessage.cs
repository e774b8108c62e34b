using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// Wire shape for eBest "tr subscribe" requests. The server
/// expects <c>tr_key</c> padded to the right with spaces to exactly eight
/// characters — see <see cref="PadTrKey"/>.
/// </summary>
public sealed class SubscriptionMessage
{
    [JsonPropertyName("header")]
    public required SubscriptionHeader Header { get; set; }

    [JsonPropertyName("body")]
    public required SubscriptionBody Body { get; set; }

    public sealed class SubscriptionHeader
    {
        [JsonPropertyName("token")]
        public required string Token { get; set; }

        /// <summary>
        /// Defaults to "3" unless the caller overrides it.
        /// </summary>
        [JsonPropertyName("tr_type")]
        public string TrType { get; set; } = "3";
    }

    public sealed class SubscriptionBody
    {
        [JsonPropertyName("tr_cd")]
        public required string TrCode { get; set; }

        [JsonPropertyName("tr_key")]
        public required string TrKey { get; set; }
    }

    /// <summary>Pads a stock code to the 8-character width the server expects.</summary>
    public static string PadTrKey(string stCode) => stCode.PadRight(8);

    /// <summary>
    /// Builds a single subscribe request; the key is always padded to eight characters.
    /// </summary>
    public static SubscriptionMessage Create(string ebestToken, string trCode, string stCode) => new()
    {
        Header = new SubscriptionHeader { Token = ebestToken },
        Body = new SubscriptionBody { TrCode = trCode, TrKey = PadTrKey(stCode) },
    };

    /// <summary>
    /// Yields one subscription for each channel code the stock has.
    /// </summary>
    public static IEnumerable<SubscriptionMessage> CreateForStock(string ebestToken, StockInfo stock)
    {
        // Channels with a null or empty code are skipped, so a stock can yield zero, one or two
        // messages.
        if (!string.IsNullOrEmpty(stock.StTrchcd))
            yield return Create(ebestToken, stock.StTrchcd, stock.StCode);
        if (!string.IsNullOrEmpty(stock.StTrhgcd))
            yield return Create(ebestToken, stock.StTrhgcd, stock.StCode);
    }
}
