using System.ComponentModel;

namespace Hts.App.ViewModels;

/// <summary>
/// 標題可隨狀態變動的面板。
/// </summary>
public interface IDynamicPanelTitle : INotifyPropertyChanged
{
    /// <summary>面板標題。</summary>
    string PanelTitle { get; }
}
