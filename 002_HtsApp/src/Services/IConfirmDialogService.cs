using System.Windows;
using System.Windows.Threading;

namespace Hts.App.Services;

/// <summary>확인 다이얼로그 표시 서비스.</summary>
public interface IConfirmDialogService
{
    /// <summary>확인 다이얼로그를 표시, 확인되면 true.</summary>
    bool Confirm(string message, string title = "확인");
}
