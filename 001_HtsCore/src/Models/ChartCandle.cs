using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// A candle carries OHLC plus Close as the last price of the bar.
/// </summary>
public sealed class ChartCandle
{
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }

    [JsonPropertyName("open")]
    public double Open { get; set; }

    [JsonPropertyName("high")]
    public double High { get; set; }

    [JsonPropertyName("low")]
    public double Low { get; set; }

    /// <summary>
    /// The JSON key is "curpr", not "close"; renaming it would stop the last price from binding.
    /// </summary>
    [JsonPropertyName("curpr")]
    public double Close { get; set; }

    /// <summary>
    /// Accepts the volume as either a JSON number or a numeric string.
    /// </summary>
    [JsonPropertyName("mdvolume")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public double Volume { get; set; }
}
