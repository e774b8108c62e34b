/*
 * Keeps an in-memory cash history, newest first, seeded from mock data, and puts a pending entry
 * at the front on each request.
 */
using Hts.App.Mock;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>인메모리 mock 구현 — 입출금 신청 시 이력에 항목을 추가합니다.</summary>
public sealed class MockCashSource : ICashSource
{
    /// <summary>
    /// Entries marked "요청중" become status 0 with no update time; others become status 1, updated 30
    /// minutes later. The fixed-width timestamp text sorts in time order.
    /// </summary>
    private readonly List<CashHistoryEntry> _entries = MockData.CashEntries
        .Select(e => new CashHistoryEntry
        {
            AddTime = e.Time.ToString("yyyy-MM-dd HH:mm:ss"),
            UpdateTime = e.StatusText == "요청중" ? null : e.Time.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss"),
            Gubun = e.IsDeposit ? 1 : 2,
            RequestAmount = e.Amount,
            Status = e.StatusText == "요청중" ? 0 : 1,
        })
        .OrderByDescending(e => e.AddTime)
        .ToList();

    /// <summary>
    /// Returns a copy, so later requests don't change a list already handed out.
    /// </summary>
    public Task<IReadOnlyList<CashHistoryEntry>> GetHistoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<CashHistoryEntry>>(_entries.ToList());

    public Task<string> RequestAsync(int gubun, long amount, CancellationToken cancellationToken = default)
    {
        _entries.Insert(0, new CashHistoryEntry
        {
            AddTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Gubun = gubun,
            RequestAmount = amount,
            Status = 0, // 요청중
        });
        // Any gubun other than 1 gets the withdrawal message.
        return Task.FromResult(gubun == 1 ? "입금 신청이 접수되었습니다." : "출금 신청이 접수되었습니다.");
    }
}
