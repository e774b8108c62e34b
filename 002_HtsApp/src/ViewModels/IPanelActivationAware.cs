namespace Hts.App.ViewModels;

/// <summary>
/// 需得知面板開啟/關閉的 ViewModel。
/// </summary>
public interface IPanelActivationAware
{
    /// <summary>面板開啟時呼叫。</summary>
    void OnPanelOpened();

    /// <summary>面板關閉時呼叫。</summary>
    void OnPanelClosed();
}
