/*
 * Async fetch of chat message history as a read-only list.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IChatSource
{
    Task<IReadOnlyList<ChatMessageEntry>> GetHistoryAsync(CancellationToken cancellationToken = default);
}
