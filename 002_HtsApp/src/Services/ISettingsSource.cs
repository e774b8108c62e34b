/*
 * Reads and updates user settings and changes the password from the current to a new one; the
 * settings update returns a string result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface ISettingsSource
{
    Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default);
    Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);
}
