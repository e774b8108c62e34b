using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Hts.App.Infrastructure;
using Hts.App.Mock;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

// 손절·익절 예약 매칭 — 종목 차트에서 정한 예약을 어느 경로로 주문이 체결돼도 잡아 손절·익절을 걸어준다.
// 체결은 주문 이벤트 버스에서 받아 UI 스레드에서 반영한다.
//
// 매칭 순서는 예약 순(선입선출)이다.
public sealed class PendingStopOrderService
{
    // 손절·익절 매칭 대상 체결(gbn): 시장가·지정가. 거부·정정사유 변형은 제외.
    private static readonly HashSet<string> FillGbns = new(StringComparer.OrdinalIgnoreCase)
    {
        "marketOrder", "limit",
    };

    /// <summary>
    /// Amounts are in won; a zero or negative amount means that side is not set, and the record is
    /// dropped after a successful apply.
    /// </summary>
    public sealed record Reservation(
        string StCode,
        string StName,
        bool IsBuy,
        decimal ProfitAmount,
        decimal LossAmount,
        DateTime CreatedAt);

    private readonly IAccountDataSource _accountDataSource;
    private readonly IOrderService _orderService;
    private readonly IStockListProvider _stockListProvider;
    private readonly ToastService _toast;

    private readonly object _gate = new();
    private readonly List<Reservation> _reservations = new();
    /// <summary>
    /// Read and written only on the UI thread, so it needs no lock; a fill that arrives while an
    /// apply runs waits in <see cref="_queuedFills"/> and is applied when that apply ends.
    /// </summary>
    private bool _applying; // 체결 처리+포지션 상태 반영 완료까지(await 포함) 재진입 차단
    private readonly Queue<string?> _queuedFills = new();

    public PendingStopOrderService(
        OrderEventBus bus,
        IAccountDataSource accountDataSource,
        IOrderService orderService,
        IStockListProvider stockListProvider,
        ToastService toast)
    {
        _accountDataSource = accountDataSource;
        _orderService = orderService;
        _stockListProvider = stockListProvider;
        _toast = toast;
        bus.Received += OnOrderEvent;
    }

    // 추가 또는 덮어쓰기(같은 종목+방향 기존 예약 교체).
    public void Reserve(Reservation reservation)
    {
        lock (_gate)
        {
            // At most one reservation per code and direction; re-adding moves it to the end of the
            // first-in, first-out order.
            _reservations.RemoveAll(x => x.StCode == reservation.StCode && x.IsBuy == reservation.IsBuy);
            _reservations.Add(reservation);
        }
    }

    public void CancelFor(string stCode, bool isBuy)
    {
        lock (_gate)
        {
            _reservations.RemoveAll(x => x.StCode == stCode && x.IsBuy == isBuy);
        }
    }

    // 현재 예약 스냅샷(선입선출 순) — 화면 복원용.
    public IReadOnlyList<Reservation> Reservations
    {
        // A copy is returned so callers can enumerate while ApplyAsync removes entries.
        get { lock (_gate) return _reservations.ToArray(); }
    }

    private void OnOrderEvent(object? sender, OrderEventMessage message)
    {
        if (!string.Equals(message.Status, "completed", StringComparison.OrdinalIgnoreCase)) return;
        if (message.Gbn == null || !FillGbns.Contains(message.Gbn)) return;

        // 소켓 수신 쓰레드가 올 수 있어 UI 스레드로 올린다(ApplyAsync의 await 전 구간이 UI 스레드).
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application, as in tests, it runs on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyAsync(message.StockName));
            return;
        }
        _ = ApplyAsync(message.StockName);
    }

    private async Task ApplyAsync(string? filledStockName)
    {
        if (_applying)
        {
            _queuedFills.Enqueue(filledStockName);
            return;
        }
        _applying = true;
        try
        {
            Reservation[] snapshot;
            lock (_gate)
            {
                // Returning here still runs the finally block, so _applying is reset.
                if (_reservations.Count == 0) return;
                snapshot = _reservations.ToArray();
            }

            // 체결 payload의 종목명과 같은 예약(=지금 체결된 그 종목)만 후보로 한다.
            // 예: 삼성전자 예약 중 카카오 시장가가 체결돼도 삼성이 물리지 않게. 서버 명칭 조회가 실패하면
            // 이름 비교로만 판정하고, 체결 종목명이 없으면 전 예약을 대상으로 한다.
            if (filledStockName != null)
                snapshot = await FilterByFilledNameAsync(snapshot, filledStockName);

            foreach (var reservation in snapshot)
            {
                if ((reservation.ProfitAmount <= 0m && reservation.LossAmount <= 0m) || reservation.StCode.Length == 0)
                    continue; // 금액 없음/코드 미상 → 손대지 않음(물리지도 않음)

                // Positions are fetched again for each reservation, because an earlier
                // SetPositionStopAsync in this loop changes HasStopLoss.
                var candidates = await _accountDataSource.GetPositionsAsync();
                var position = candidates.FirstOrDefault(p =>
                    p.StCode == reservation.StCode && p.IsBuy == reservation.IsBuy
                    && p.OrderCode is not null && !p.HasStopLoss);
                // Two reservations of one code and side can never both claim the same position,
                // since HasStopLoss filters claimed ones.
                if (position is null)
                    continue; // 아직 미체결(포지션 없음) 또는 이전 예약으로 이미 등록됨 → 다음에 재시도

                // Zero maps to null so only the sides that were set get passed on.
                var profit = reservation.ProfitAmount > 0m ? (decimal?)reservation.ProfitAmount : null;
                var loss = reservation.LossAmount > 0m ? (decimal?)reservation.LossAmount : null;
                var result = await _orderService.SetPositionStopAsync(position, profit, loss, default);

                var label = reservation.IsBuy ? "매수" : "매도";
                var amounts = DescribeAmounts(reservation);
                if (result.Success)
                {
                    _toast.Show(ToastKind.Success, "손절·익절 자동 설정",
                        $"{reservation.StName} ({label}) 체결 — {amounts}");
                    // 등록 성공한 예약만 제거. 포지션 claim 실패(이미 등록됨)/체결 전은 예약 유지.
                    Reservation consumedRef = reservation;
                    // The removal matches by reference, so a Reserve call for the same key during
                    // the await is kept.
                    lock (_gate)
                        _reservations.RemoveAll(x => x == consumedRef);
                }
                else
                {
                    _toast.Show(ToastKind.Error, "손절·익절 자동 설정 실패",
                        $"{reservation.StName} ({label}) 체결 — {amounts}", duration: TimeSpan.FromSeconds(8));
                }
            }
        }
        finally
        {
            _applying = false;
            if (_queuedFills.Count > 0)
                _ = ApplyAsync(_queuedFills.Dequeue());
        }
    }

    private async Task<Reservation[]> FilterByFilledNameAsync(Reservation[] candidates, string? filledStockName)
    {
        // This null check is unreachable from ApplyAsync, which only calls with a name.
        if (filledStockName == null) return candidates;

        Dictionary<string, string> serverNames;
        try
        {
            var stocks = await _stockListProvider.GetStockListAsync();
            serverNames = stocks.ToDictionary(s => s.StCode, s => s.StName);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            // A failure with any other exception type propagates out of ApplyAsync.
            serverNames = new(); // 명칭 조회 실패 → 이름 비교로만 판정
        }

        // A match on either the reservation's own name or the server name for its code is enough.
        return candidates
            .Where(r => r.StName == filledStockName
                || (serverNames.TryGetValue(r.StCode, out var name) && name == filledStockName))
            .ToArray();
    }

    private static string DescribeAmounts(Reservation reservation)
    {
        var parts = new List<string>(2);
        if (reservation.ProfitAmount > 0m) parts.Add($"익절 {reservation.ProfitAmount:N0}원");
        if (reservation.LossAmount > 0m) parts.Add($"손절 {reservation.LossAmount:N0}원");
        return string.Join(" · ", parts);
    }
}
