namespace Hts.App.ViewModels;

/// <summary>
/// K 線圖面板狀態（商品代碼、週期、圖表種類）的最小唯讀介面。
/// 只含讀屬性，不承載圖表渲染細節。
/// </summary>
public interface IChartPanelState
{
    /// <summary>當前商品代碼。</summary>
    string? SymbolCode { get; }

    /// <summary>當前週期。</summary>
    string? Interval { get; }

    /// <summary>當前圖表種類名稱。</summary>
    string? ChartKindName { get; }
}
