/*
 * Backs the cash panel. It loads request history from the cash source into display rows, validates
 * and submits new requests, and shows status messages that clear themselves after five seconds.
 * Loads and status messages each carry a version counter, so a stale load result or an older clear
 * timer is ignored. The withdrawable amount comes from the account source's deposit, rounded down
 * to a 10,000 unit, and is re-announced on every snapshot change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Api;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// Read-only display row for one history entry: Gubun 1 and any other value map to two labels and
/// brushes, and Status 1, 2 and any other value map to three.
/// </summary>
public sealed class CashHistoryRow
{
    /// <summary>
    /// Frozen so the shared static brushes are immutable and usable from any thread.
    /// </summary>
    private static readonly Brush PendingBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xB5, 0x47, 0x08)));
    private static readonly Brush CompletedBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x12, 0xB7, 0x6A)));

    public required string AddTimeText { get; init; }
    public required string UpdateTimeText { get; init; }
    public required int Gubun { get; init; }
    public required decimal Amount { get; init; }
    public required int Status { get; init; }
    public required string Memo { get; init; }

    public string GubunText => Gubun == 1 ? "입금" : "출금";
    public Brush GubunBrush => Gubun == 1 ? UiBrushes.Up : UiBrushes.Down;
    public string AmountText => Amount.ToString("N0", CultureInfo.InvariantCulture);
    public string StatusText => Status switch { 1 => "처리완료", 2 => "불능", _ => "승인 대기" };
    public Brush StatusBrush => Status switch { 1 => CompletedBrush, 2 => UiBrushes.Up, _ => PendingBrush };
    public string MemoText => Status == 2 ? Memo ?? string.Empty : string.Empty;

    private static Brush Freeze(SolidColorBrush brush) { brush.Freeze(); return brush; }
}

public partial class CashPanelViewModel : ObservableObject
{
    private const long MinAmount = 10_000L;
    private const long AmountUnit = 10_000L;

    private readonly ICashSource _source;
    private readonly IAccountDataSource _accountDataSource;
    /// <summary>
    /// Captured at construction so the clear timer can post back to the creating thread; it is null
    /// when there is no context on that thread.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Bumped by each refresh; a load whose number is no longer current drops its result.
    /// </summary>
    private int _loadVersion;
    private int _statusVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWithdrawal))]
    private int _selectedGubun = 1;

    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ObservableCollection<CashHistoryRow> History { get; } = new();

    public bool IsWithdrawal => SelectedGubun == 2;

    public long WithdrawableAmount
    {
        get
        {
            // A deposit of 1,234,567.8 floors to 1,234,567 and rounds down to 1,230,000; a
            // negative deposit gives 0.
            var deposit = (long)Math.Floor(_accountDataSource.Deposit);
            return Math.Max(0L, deposit / AmountUnit * AmountUnit);
        }
    }

    public string WithdrawableText => WithdrawableAmount.ToString("N0", CultureInfo.InvariantCulture);

    public CashPanelViewModel(ICashSource source, IAccountDataSource accountDataSource)
    {
        _source = source;
        _accountDataSource = accountDataSource;
        _accountDataSource.SnapshotChanged += (_, _) => OnPropertyChanged(nameof(WithdrawableText));
        // Starts the first history load without awaiting it; API and HTTP failures become a status
        // message.
        _ = RefreshAsync();
    }

    [RelayCommand]
    private void FillAll()
    {
        if (WithdrawableAmount < MinAmount)
        {
            SetStatus("출금 가능한 금액이 없습니다.");
            return;
        }

        AmountText = WithdrawableText;
    }

    [RelayCommand]
    private void SetGubun(string gubun)
    {
        if (int.TryParse(gubun, out var value)) SelectedGubun = value;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var version = ++_loadVersion;
        IReadOnlyList<Hts.Core.Models.CashHistoryEntry> entries;
        try { entries = await _source.GetHistoryAsync(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus($"입출금 내역 조회 실패: {ex.Message}");
            return;
        }

        // A newer refresh started while this one awaited, so this result is discarded.
        if (version != _loadVersion) return;
        History.Clear();
        foreach (var entry in entries.OrderByDescending(e => e.AddTime, StringComparer.Ordinal))
        {
            History.Add(new CashHistoryRow
            {
                AddTimeText = FormatTime(entry.AddTime),
                UpdateTimeText = FormatTime(entry.UpdateTime),
                Gubun = entry.Gubun,
                Amount = entry.RequestAmount,
                Status = entry.Status,
                Memo = entry.Memo
            });
        }

        if (History.Count == 0) SetStatus("입출금 신청 내역이 없습니다.");
    }

    [RelayCommand]
    private async Task RequestAsync()
    {
        // Keeps only digits, so "1,230,000" (as FillAll writes it) parses as 1230000; empty or
        // too-long digit strings fail parsing.
        var digits = new string(AmountText.Where(char.IsDigit).ToArray());
        if (!long.TryParse(digits, out var amount) || amount < MinAmount)
        {
            SetStatus("금액은 10,000원 이상 입력해 주세요.");
            return;
        }

        if (amount % AmountUnit != 0)
        {
            SetStatus("금액은 10,000원 단위로 입력해 주세요.");
            return;
        }

        try
        {
            // On success the box is cleared and the history is reloaded; the reload's own status
            // may replace the returned message.
            var message = await _source.RequestAsync(SelectedGubun, amount);
            SetStatus(message);
            AmountText = string.Empty;
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            SetStatus(ex.Message);
        }
    }

    private static string FormatTime(string? raw)
        => raw is { Length: >= 16 } ? raw[..16] : raw ?? "-";

    private void SetStatus(string message)
    {
        StatusMessage = message;
        // Each message gets a new number; five seconds later it is cleared only if no newer
        // message was set, on the captured context when there is one.
        var version = ++_statusVersion;
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
        {
            if (_uiContext is null)
            {
                if (version == _statusVersion) StatusMessage = string.Empty;
                return;
            }

            _uiContext.Post(__ =>
            {
                if (version == _statusVersion) StatusMessage = string.Empty;
            }, null);
        }, TaskScheduler.Default);
    }
}
