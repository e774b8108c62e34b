using Hts.Core.Models;

namespace Hts.Core.Auth;

/// <summary>
/// 영속 토큰 저장 포트.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// 저장된 토큰을 읽습니다. 없으면 null.
    /// </summary>
    TokenResponse? Load();

    /// <summary>
    /// 토큰을 저장합니다.
    /// </summary>
    void Save(TokenResponse tokens);

    /// <summary>
    /// 저장된 토큰을 제거합니다.
    /// </summary>
    void Clear();
}
