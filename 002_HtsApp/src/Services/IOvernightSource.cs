/*
 * Lists overnight orders, and reads and updates user settings; the update returns a string result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IOvernightSource
{
    Task<IReadOnlyList<OvernightOrder>> GetOrdersAsync(CancellationToken cancellationToken = default);
    Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default);
}
