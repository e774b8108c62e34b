using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Collections.ObjectModel;
using Hts.App.Mock;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>
/// Read side of the account; consumers reread properties after SnapshotChanged.
/// </summary>
public interface IAccountDataSource
{
    /// <summary>미체결 주문 목록 — UI 바인딩용.</summary>
    ObservableCollection<MockPendingOrder> PendingOrders { get; }

    /// <summary>보유 종목 PositionList.</summary>
    IReadOnlyList<MockPosition> Positions { get; }

    /// <summary>계좌 체결 내역.</summary>
    IReadOnlyList<MockTradeEntry> Trades { get; }

    /// <summary>자동손절 체결 내역.</summary>
    IReadOnlyList<MockStopLossEntry> StopLossHistory { get; }

    /// <summary>예수금.</summary>
    decimal Deposit { get; }

    /// <summary>평가손익.</summary>
    decimal EvalProfitLoss { get; }

    /// <summary>예약 마진.</summary>
    decimal ReservedMargin { get; }

    /// <summary>현재 계좌번호.</summary>
    string AccountNumber { get; }

    /// <summary>데이터가 바뀔 때 발행되는 이벤트.</summary>
    event EventHandler SnapshotChanged;

    /// <summary>최신 계좌 정보 요청.</summary>
    System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken cancellationToken = default);

}
