/*
 * Reads chat history from the API client, passing only the cancellation token by name and
 * returning the list unchanged.
 */
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>REST API 구현 — htsRealApi /api/chat.</summary>
public sealed class ApiChatSource(HtsApiClient apiClient) : IChatSource
{
    public async Task<IReadOnlyList<ChatMessageEntry>> GetHistoryAsync(CancellationToken cancellationToken = default)
        => await apiClient.GetChatHistoryAsync(cancellationToken: cancellationToken);
}
