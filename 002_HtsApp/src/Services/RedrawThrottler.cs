using System.Threading;
using System.Threading.Tasks;

namespace Hts.App.Services;

/// <summary>
/// 차트 재그림 스로틀(Interval=250ms).
///
/// 선행-후행 에지 모델: 간격 안에 요청이 몰리면 첫 요청은 즉시 그리고,
/// 나머지 요청은 남은 간격이 지난 뒤 한 번의 재그림으로 모아 반영한다.
/// </summary>
internal sealed class RedrawThrottler
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    private SynchronizationContext? uiContext;
    private Action? redraw;
    private DateTime _lastRedraw;
    private bool _pending;

    public RedrawThrottler(SynchronizationContext? uiContext, Action redraw)
    {
        this.uiContext = uiContext;
        this.redraw = redraw;
        _lastRedraw = DateTime.MinValue;   // 첫 요청은 즉시 처리된다.
    }

    /// <summary>보류 중인 재그림 예약을 무효화한다. 이미 시작한 delay의 완료는 막지 못하지만, 완료됐을 때 스스로 그림을 포기하도록 만든다.</summary>
    public void Cancel() => _pending = false;

    public void Request()
    {
        // Wall-clock time is used, so a system clock change can shorten or lengthen the wait.
        var elapsed = DateTime.Now - _lastRedraw;
        var remaining = Interval - elapsed;
        // Without a UI context there is no way to post a deferred redraw, so every request draws
        // at once.
        if (remaining <= TimeSpan.Zero || this.uiContext is null)
        {
            Flush();
            return;
        }

        // Only one delayed redraw is scheduled per interval; later requests are folded into it.
        if (_pending) return;
        _pending = true;
        _ = Task.Delay(remaining).ContinueWith(_ =>
        {
            uiContext.Post(_ =>
            {
                // Cancel or an immediate Flush in the meantime clears the flag, so this late
                // redraw is skipped instead of drawing twice.
                if (_pending) Flush();
            }, null);
        }, TaskScheduler.Default);
    }

    private void Flush()
    {
        _pending = false;
        _lastRedraw = DateTime.Now;
        redraw();
    }
}
