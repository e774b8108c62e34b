/*
 * User settings read from JSON; a key the server leaves out keeps its initializer, so every flag
 * but AutoOv defaults to true and AutoOv to false.
 */
using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 사용자 설정(주문 확인·알림·자동 오버나잇).
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// The four orderConfirm flags cover buy, sell, modify and cancel separately.
    /// </summary>
    [JsonPropertyName("orderConfirmBuy")]
    public bool OrderConfirmBuy { get; set; } = true;

    [JsonPropertyName("orderConfirmSell")]
    public bool OrderConfirmSell { get; set; } = true;

    [JsonPropertyName("orderConfirmModify")]
    public bool OrderConfirmModify { get; set; } = true;

    [JsonPropertyName("orderConfirmCancel")]
    public bool OrderConfirmCancel { get; set; } = true;

    [JsonPropertyName("orderFilledBuy")]
    public bool OrderFilledBuy { get; set; } = true;

    [JsonPropertyName("orderFilledSell")]
    public bool OrderFilledSell { get; set; } = true;

    [JsonPropertyName("orderRejected")]
    public bool OrderRejected { get; set; } = true;

    [JsonPropertyName("depositWithdrawal")]
    public bool DepositWithdrawal { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it starts false, unlike every other flag here.
    /// </summary>
    [JsonPropertyName("autoOv")]
    public bool AutoOv { get; set; }
}
