using System.Text.Json.Serialization;

namespace Hts.Core.Models;

/// <summary>
/// 사용자 설정(주문 확인·알림·자동 오버나잇).
/// </summary>
public sealed class UserSettings
{
    [JsonPropertyName("orderConfirmBuy")]
    public bool OrderConfirmBuy { get; set; }

    [JsonPropertyName("orderConfirmSell")]
    public bool OrderConfirmSell { get; set; }

    [JsonPropertyName("orderConfirmModify")]
    public bool OrderConfirmModify { get; set; }

    [JsonPropertyName("orderConfirmCancel")]
    public bool OrderConfirmCancel { get; set; }

    [JsonPropertyName("orderFilledBuy")]
    public bool OrderFilledBuy { get; set; }

    [JsonPropertyName("orderFilledSell")]
    public bool OrderFilledSell { get; set; }

    [JsonPropertyName("orderRejected")]
    public bool OrderRejected { get; set; }

    [JsonPropertyName("depositWithdrawal")]
    public bool DepositWithdrawal { get; set; }

    [JsonPropertyName("autoOv")]
    public bool AutoOv { get; set; }
}
