using Hts.App.Mock;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>인메모리 mock 구현 — MockData의 채팅 내역과 동일.</summary>
public sealed class MockChatSource : IChatSource
{
    /// <summary>
    /// Returns the shared MockData list itself, not a copy.
    /// </summary>
    public Task<IReadOnlyList<ChatMessageEntry>> GetHistoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(MockData.ChatHistory);
}
