using System.Windows;

namespace Hts.App.Views;

/// <summary>업데이트 다운로드 + 적용 진행 창.</summary>
public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>진행률을 갱신한다 (0~100).</summary>
    public void SetProgress(int percent)
    {
        // The bar starts indeterminate and switches to a determinate bar on the first reported
        // value.
        Bar.IsIndeterminate = false;
        Bar.Value = percent;
    }

    /// <summary>현재 단계 설명을 갱신한다.</summary>
    public void SetStatus(string status)
    {
        StatusText.Text = status;
    }
}
