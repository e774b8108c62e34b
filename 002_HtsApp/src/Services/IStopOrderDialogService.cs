namespace Hts.App.Services;

/// <summary>
/// 趨加掛單「溢價/滑價」輸入聯動對話框服務抽象。
/// </summary>
public interface IStopOrderDialogService
{
    /// <summary>彈出溢價/滑價互斥輸入對話框。</summary>
    Task<StopOrderDialogResult?> AskAsync(StopOrderDialogParams parameters);

    /// <summary>程式化取消對話框。</summary>
    void CancelCurrent();
}
