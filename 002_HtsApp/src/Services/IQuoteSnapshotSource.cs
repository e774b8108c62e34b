/*
 * One-shot async fetch of a list of quote snapshots.
 */
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IQuoteSnapshotSource
{
    Task<IReadOnlyList<QuoteSnapshotDto>> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
