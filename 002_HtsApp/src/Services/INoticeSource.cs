/*
 * Notices: one call fetches the list, and another fetches the detail of a single notice by its
 * integer id.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface INoticeSource
{
    Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken cancellationToken = default);
    Task<NoticeDetail> GetNoticeAsync(int id, CancellationToken cancellationToken = default);
}
