using Hts.App.Services;
using Hts.Core.Models;

namespace Hts.App.ViewModels.Panels;

/// <summary>오버나잇 주문 행 — 원화 예상 수수료를 함께 보인다.</summary>
public sealed class OvernightRow
{
    public required OvernightOrder Order { get; init; }
    public required decimal Fee { get; init; }

    /// <summary>Gubun 2 is buy, as in the order requests.</summary>
    public string SideText => Order.Gubun == 2 ? "매수" : "매도";

    /// <summary>
    /// 정액: 계약당 FeeKrw. 정률: 명목가치(가격 × 수량 × 포인트가치, 원화 환산)의 FeeRate%.
    /// Any other fee type means no fee.
    /// </summary>
    public static decimal FeeOf(OvernightOrder order, ExchangeRateQuote rate) => order.FeeType switch
    {
        "flat" => order.FeeKrw * order.OrderCount,
        "percent" => order.OrderPrice * order.OrderCount * order.PointValue
            * KrwRate(order.Currency, rate) * order.FeeRate / 100m,
        _ => 0m,
    };

    /// <summary>Any currency other than HKD or KRW is converted at the USD rate.</summary>
    private static decimal KrwRate(string? currency, ExchangeRateQuote rate) => currency switch
    {
        "HKD" => rate.HkdToKrw,
        "KRW" => 1m,
        _ => rate.UsdToKrw,
    };
}
