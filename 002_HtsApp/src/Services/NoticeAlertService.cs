using CommunityToolkit.Mvvm.ComponentModel;
using Hts.Core.Api;

namespace Hts.App.Services;

/// <summary>
/// 새 공지 알림 — 서버의 가장 최근 공지가 사용자가 본 공지보다 새로우면 HasUnread를 켠다.
/// </summary>
public sealed partial class NoticeAlertService : ObservableObject
{
    private readonly INoticeSource _source;
    private readonly NoticeReadStore _readStore;
    private int _latestId;

    [ObservableProperty]
    private bool _hasUnread;

    public NoticeAlertService(INoticeSource source, NoticeReadStore readStore)
    {
        _source = source;
        _readStore = readStore;
    }

    /// <summary>
    /// Reads the notice list and updates HasUnread; a failed read keeps the last state.
    /// </summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var notices = await _source.GetNoticesAsync(cancellationToken);
            _latestId = notices.Count == 0 ? 0 : notices.Max(n => n.Id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            return;
        }

        HasUnread = _latestId > _readStore.LastSeenId;
    }

    /// <summary>공지 목록을 열었을 때 — 그 목록의 가장 최근 공지까지 본 것으로 저장한다.</summary>
    public void MarkAllSeen(int latestId)
    {
        _readStore.MarkSeen(latestId);
        HasUnread = _latestId > _readStore.LastSeenId;
    }
}
