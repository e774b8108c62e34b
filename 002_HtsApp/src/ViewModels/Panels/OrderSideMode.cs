namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 下單面板模式。
/// </summary>
public enum OrderSideMode
{
    /// <summary>建立買進下單。</summary>
    Buy,
    /// <summary>建立賣出下單。</summary>
    Sell,
    /// <summary>改單/刪單模式。</summary>
    AmendCancel
}
