/*
 * Forwards notice list and single-notice reads to the API client, returning its results unchanged;
 * a detail is looked up by numeric id.
 */
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>REST API 구현 — htsRealApi /api/notices.</summary>
public sealed class ApiNoticeSource(HtsApiClient apiClient) : INoticeSource
{
    public async Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken cancellationToken = default)
        => await apiClient.GetNoticesAsync(cancellationToken);

    public async Task<NoticeDetail> GetNoticeAsync(int id, CancellationToken cancellationToken = default)
        => await apiClient.GetNoticeAsync(id, cancellationToken);
}
