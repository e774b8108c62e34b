using System.Text.Json;
using Hts.Core.Models;

namespace Hts.Core.Auth;

/// <summary>
/// 토큰을 사용자 로컬 앱 데이터(%LocalAppData%\Hts\tokens.json)에 JSON으로 보관하는 영속 토큰 저장소.
/// </summary>
public sealed class TokenStore : ITokenStore
{
    private readonly object _gate = new();
    private readonly string _path;

    /// <param name="path">Another file than the default one (tests).</param>
    public TokenStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hts", "tokens.json");
    }

    /// <summary>
    /// A missing, unreadable or broken file reads as no tokens.
    /// </summary>
    public TokenResponse? Load()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(_path) ? JsonSerializer.Deserialize<TokenResponse>(File.ReadAllText(_path)) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    public void Save(TokenResponse tokens)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(tokens));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
    }
}
