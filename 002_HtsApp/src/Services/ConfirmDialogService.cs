/*
 * Shows the themed confirm window as a modal child of the active window, or of the main window
 * when none is active. It returns true only when the dialog result is true.
 */
using System.Linq;
using Hts.App.Views;

namespace Hts.App.Services;

public sealed class ConfirmDialogService : IConfirmDialogService
{
    public bool Confirm(string message, string title = "확인")
    {
        // MessageBox 버튼 기본값·순서 혼선 해소 → 항상 HTS 테마 커스텀 창.
        var owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;
        var dialog = new ConfirmDialogWindow(message, title) { Owner = owner };
        return dialog.ShowDialog() == true;
    }
}
