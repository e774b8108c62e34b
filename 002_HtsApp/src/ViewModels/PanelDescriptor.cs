using CommunityToolkit.Mvvm.ComponentModel;

namespace Hts.App.ViewModels;

/// <summary>워크스페이스에 올리는 창 하나의 정의 — 키·제목·화면번호와 내용 ViewModel.</summary>
public sealed partial class PanelDescriptor : ObservableObject
{
    public PanelDescriptor(string key, string title, string number, object viewModel)
    {
        Key = key;
        Number = number;
        ViewModel = viewModel;
        _title = title;
        // A panel whose title follows its state (e.g. the chart's symbol) keeps the tab and header in step.
        if (viewModel is IDynamicPanelTitle dynamicTitle)
        {
            _title = dynamicTitle.PanelTitle;
            dynamicTitle.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IDynamicPanelTitle.PanelTitle))
                    Title = dynamicTitle.PanelTitle;
            };
        }
    }

    public string Key { get; }
    public string Number { get; }
    public object ViewModel { get; }

    [ObservableProperty]
    private string _title;
}
