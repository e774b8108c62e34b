/*
 * Wraps a Velopack UpdateManager that is kept only when a feed URL is given and the app runs as an
 * installed copy. The check, download and apply calls dereference the manager without a null test,
 * so callers check IsAvailable first.
 */
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Hts.App.Services;

/// <summary>Velopack 업데이트 확인·다운로드·적용. 피드 URL 은 비시크릿 설정.</summary>
public sealed class AppUpdateService
{
    private readonly UpdateManager? _manager;

    public AppUpdateService(string? feedUrl)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
            return;
        try
        {
            var manager = new UpdateManager(feedUrl);
            // A manager for a copy that is not installed is dropped, which leaves updates
            // disabled.
            if (manager.IsInstalled)
                _manager = manager;
        }
        catch (Exception)
        {
            // 피드 파싱/매니저 생성 실패 시 업데이트 비활성.
        }
    }

    public bool IsAvailable => _manager is not null;

    public Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) => _manager!.CheckForUpdatesAsync();

    public async Task DownloadAsync(UpdateInfo info, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        await _manager!.DownloadUpdatesAsync(info, p => progress?.Report(p), ct);
    }

    public void ApplyAndRestart(UpdateInfo info) => _manager!.ApplyUpdatesAndRestart(info);
}
