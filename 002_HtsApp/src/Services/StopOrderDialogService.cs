/*
 * Keeps at most one stop-order window open and turns its closing into a task result. A new request
 * closes the window already open. The task completes when the window closes: with the entered
 * values if the window was confirmed, otherwise with null.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Hts.App.Views;

namespace Hts.App.Services;

public sealed record StopOrderDialogResult(bool Removed, decimal Profit, decimal Loss);

/// <summary>Opens the modeless, single-instance 決済注文ダイアログ.</summary>
public sealed class StopOrderDialogService : IStopOrderDialogService
{
    private StopOrderDialogWindow? _current;

    public Task<StopOrderDialogResult?> AskAsync(StopOrderDialogParams parameters)
    {
        _current?.Close();

        var tcs = new TaskCompletionSource<StopOrderDialogResult?>();
        var dialog = new StopOrderDialogWindow(parameters)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow
        };
        _current = dialog;

        dialog.Closed += (_, _) =>
        {
            // Clears the slot only if it still points at this window, so a window that closes late
            // cannot clear a newer one.
            if (ReferenceEquals(_current, dialog)) _current = null;
            tcs.TrySetResult(dialog.Confirmed
                ? new StopOrderDialogResult(dialog.Removed, dialog.ProfitAmount, dialog.LossAmount)
                : null);
        };

        dialog.Show();
        return tcs.Task;
    }

    /// <summary>開いているダイアログを閉じる。</summary>
    public void CancelCurrent()
    {
        _current?.Close();
    }
}
