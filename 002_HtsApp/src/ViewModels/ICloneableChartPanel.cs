using CommunityToolkit.Mvvm.Input;

namespace Hts.App.ViewModels;

/// <summary>
/// 可被複製為新圖表面板的宿主容器。
/// </summary>
public interface ICloneableChartPanel
{
    /// <summary>
    /// 「複製為新圖表」命令。
    /// </summary>
    IRelayCommand CloneChartCommand { get; }
}
