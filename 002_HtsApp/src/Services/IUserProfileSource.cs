using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>
/// 使用者資料來源抽象。負責供應目前登入呼叫端帳戶識別資訊。
/// </summary>
public interface IUserProfileSource
{
    /// <summary>
    /// 取得目前登入呼叫端的使用者資料。
    /// </summary>
    Task<UserInfo?> GetUserAsync(CancellationToken cancellationToken = default);
}
