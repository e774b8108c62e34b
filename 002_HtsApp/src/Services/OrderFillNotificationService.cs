/*
 * Turns order events from the bus into toast notifications with a fill sound. A margin_reject
 * event shows a cancellation warning. A completed event whose gbn is in the fill whitelist shows a
 * fill toast titled by TitleFor. Each case is gated by a TradeSettingsService flag read when the
 * event arrives, so changing a setting applies from the next event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hts.Core.Models;

namespace Hts.App.Services;

// 체결시, 증거금 부족 주문 취소 알림(토스트, lanvinia 톤) — OrderEventBus 이벤트로 합성. 설정으로 on/off.
public sealed class OrderFillNotificationService
{
    /// <summary>
    /// Whitelist of gbn values that count as fills; matching ignores case, so "LIMIT" passes as
    /// well as "limit".
    /// </summary>
    private static readonly HashSet<string> FillGbns = new(StringComparer.OrdinalIgnoreCase)
        { "marketOrder", "limit", "clearing", "liquidation", "stl_execute" };

    private readonly ToastService _toast;
    private readonly TradeSettingsService _settings;

    public OrderFillNotificationService(OrderEventBus bus, ToastService toast, TradeSettingsService settings)
    {
        _toast = toast;
        _settings = settings;
        bus.Received += OnOrderEvent;
    }

    private void OnOrderEvent(object? sender, OrderEventMessage message)
    {
        // 증거금 부족 취소 — 변형(gbn)으로 먼저 판정
        if (string.Equals(message.Gbn, "margin_reject", StringComparison.OrdinalIgnoreCase))
        {
            // The margin_reject case is reached whatever Status the message carries, so the
            // OrderRejected setting alone decides whether it shows.
            if (!_settings.OrderRejected) return;
            _toast.Show(ToastKind.Warning, "주문 취소 (증거금 부족)",
                $"{message.StockName}  {message.Quantity:0.####} @ {message.CurrentPrice:0.########}\n체결 시점 가용증거금 부족으로 미체결 주문이 취소되었습니다.");
            NotificationSound.PlayFill();
            return;
        }

        if (!string.Equals(message.Status, "completed", StringComparison.OrdinalIgnoreCase)) return;
        // 알려진 체결·청산 변형만 화이트리스트. 그 밖의 변형은 completed 로 와도 체결 토스트를 띄우지 않는다.
        if (message.Gbn == null || !FillGbns.Contains(message.Gbn)) return;
        // A BuySell of "2" is treated as a buy; any other value, including null, falls under the
        // sell setting.
        if (!(message.BuySell == "2" ? _settings.OrderFilledBuy : _settings.OrderFilledSell)) return;

        var (title, kind) = TitleFor(message);
        var body = $"{message.StockName}  {message.Quantity:0.####} @ {message.CurrentPrice:0.########}";
        _toast.Show(kind, title, body);
        NotificationSound.PlayFill();
    }

    private static (string Title, ToastKind Kind) TitleFor(OrderEventMessage m)
    {
        // The gbn is lowercased before the switch, so "Clearing" gives "청산 체결" as Success.
        // marketOrder and limit fall to the default, titled buy or sell by the same BuySell test
        // used for the settings.
        return m.Gbn?.ToLowerInvariant() switch
        {
            "clearing" => ("청산 체결", ToastKind.Success),
            "liquidation" => ("강제청산 체결", ToastKind.Warning),
            "stl_execute" => ("손절/익절 체결", ToastKind.Warning),
            _ => m.BuySell == "2" ? ("매수 체결", ToastKind.Success) : ("매도 체결", ToastKind.Success),
        };
    }
}
