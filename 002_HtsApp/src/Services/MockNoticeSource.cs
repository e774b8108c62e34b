/*
 * Serves notices from mock data, building a detail from the matching list subject and body entry.
 */
using Hts.App.Mock;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>인메모리 mock 구현 — MockData의 공지 목록/본문과 동일.</summary>
public sealed class MockNoticeSource : INoticeSource
{
    public Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(MockData.Notices);

    /// <summary>
    /// An unknown id yields an empty subject and contents rather than an error.
    /// </summary>
    public Task<NoticeDetail> GetNoticeAsync(int id, CancellationToken cancellationToken = default)
        => Task.FromResult(new NoticeDetail
        {
            Subject = MockData.Notices.FirstOrDefault(n => n.Id == id)?.Subject ?? string.Empty,
            Contents = MockData.NoticeContents.TryGetValue(id, out var body) ? body : string.Empty,
        });
}
