/*
 * Keeps a bounded list of short-lived notifications that a window overlay binds to. A Show call
 * moves to the UI dispatcher when needed. It then trims the oldest entries so at most five remain,
 * adds the new item and starts a timer that removes it after its duration.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace Hts.App.Services;

/// <summary>画面に一時的に表示する通知 (トースト)。</summary>
public sealed record ToastItem(string Title, string Message, ToastKind Kind, DateTimeOffset CreatedAt);

/// <summary>
/// 通知の発行サービス。<see cref="Toasts"/> をウィンドウのオーバーレイから表示する。
/// どのスレッドから呼び出してもよい (UI スレッドへ振り分ける)。
/// </summary>
public sealed class ToastService
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(5);
    private const int MaxToasts = 5;

    public ObservableCollection<ToastItem> Toasts { get; } = new();

    public void Info(string title, string? message = null, TimeSpan? duration = null)
        => Show(ToastKind.Info, title, message, duration);

    public void Success(string title, string? message = null, TimeSpan? duration = null)
        => Show(ToastKind.Success, title, message, duration);

    public void Warning(string title, string? message = null, TimeSpan? duration = null)
        => Show(ToastKind.Warning, title, message, duration);

    public void Error(string title, string? message = null, TimeSpan? duration = null)
        => Show(ToastKind.Error, title, message, duration);

    public void Show(ToastKind kind, string title, string? message = null, TimeSpan? duration = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, such as outside a running WPF app, the toast is added on
        // the calling thread.
        if (dispatcher is null || dispatcher.CheckAccess())
            AddToast(kind, title, message, duration);
        else
            dispatcher.BeginInvoke(new Action(() => AddToast(kind, title, message, duration)));
    }

    public void Dismiss(ToastItem item)
    {
        Toasts.Remove(item);
    }

    private void AddToast(ToastKind kind, string title, string? message, TimeSpan? duration)
    {
        // Removes from the front, where the oldest toast is, until there is room: with five shown,
        // adding a sixth drops the first.
        while (Toasts.Count >= MaxToasts)
            Toasts.RemoveAt(0);

        var item = new ToastItem(title, message!, kind, DateTimeOffset.Now);
        Toasts.Add(item);

        // The timer runs on the UI dispatcher. A toast already dismissed or trimmed is simply
        // absent, and Remove on a missing item does nothing.
        var timer = new DispatcherTimer { Interval = duration ?? DefaultDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Dismiss(item);
        };
        timer.Start();
    }
}
