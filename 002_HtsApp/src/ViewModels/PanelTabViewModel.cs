using CommunityToolkit.Mvvm.ComponentModel;

namespace Hts.App.ViewModels;

/// <summary>창 탭 하나 — 열림 여부는 워크스페이스가 갱신한다.</summary>
public sealed partial class PanelTabViewModel : ObservableObject
{
    public PanelTabViewModel(PanelDescriptor panel) => Panel = panel;

    public PanelDescriptor Panel { get; }

    [ObservableProperty]
    private bool _isOpen;
}
