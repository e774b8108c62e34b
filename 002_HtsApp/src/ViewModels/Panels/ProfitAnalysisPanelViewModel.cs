/*
 * Loads trades for the selected period from the injected source and turns them into summary texts,
 * a running equity curve and per-day rows, then raises AnalysisChanged. The constructor starts the
 * first load, and SetPeriod and Refresh start later ones. Each load takes a version number so that
 * a slower, older load cannot overwrite a newer one.
 */
using System.Collections.ObjectModel;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.Styles;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 수익 분석 패널 ViewModel — 기간별 손익 요약(총손익/승률/손익비) + 일별 손익 표.
/// </summary>
public partial class ProfitAnalysisPanelViewModel : ObservableObject
{
    private readonly IProfitAnalysisSource _source;
    /// <summary>
    /// Incremented at the start of every refresh; a load applies its results only if its number is
    /// still the latest.
    /// </summary>
    private int _loadVersion;

    public IReadOnlyList<MockTradeEntry> Trades { get; private set; } = Array.Empty<MockTradeEntry>();
    public ObservableCollection<DailyProfitRow> DailyRows { get; } = new();
    public IReadOnlyList<(double x, double y)> EquityCurve { get; private set; } = Array.Empty<(double, double)>();

    /// <summary>분석 결과가 갱신될 때 발생.</summary>
    public event EventHandler? AnalysisChanged;

    [ObservableProperty] private string _selectedPeriod = "30";
    [ObservableProperty] private string _totalProfitText = "-";
    [ObservableProperty] private System.Windows.Media.Brush _totalProfitBrush = UiBrushes.Neutral;
    [ObservableProperty] private string _winRateText = "-";
    [ObservableProperty] private string _profitFactorText = "-";
    [ObservableProperty] private string _tradeCountText = "-";
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ProfitAnalysisPanelViewModel(IProfitAnalysisSource source)
    {
        _source = source;
        // Not awaited; source failures are caught inside RefreshAsync and shown through
        // StatusMessage.
        _ = RefreshAsync();
    }

    [RelayCommand]
    private void SetPeriod(string days)
    {
        // Choosing the already selected period does not start a reload.
        if (SelectedPeriod == days) return;
        SelectedPeriod = days;
        _ = RefreshAsync();
    }

    [RelayCommand]
    private Task Refresh() => RefreshAsync();

    private async Task RefreshAsync()
    {
        var version = ++_loadVersion;

        // A non-numeric period falls back to 30 days; "7" gives from = today minus 7 days.
        var days = int.TryParse(SelectedPeriod, out var d) ? d : 30;
        var to = DateOnly.FromDateTime(DateTime.Today);
        var from = to.AddDays(-days);

        IReadOnlyList<MockTradeEntry> trades;
        try
        {
            trades = await _source.GetTradesAsync(from, to);
        }
        catch (Exception)
        {
            // A failure leaves the previous figures, curve and rows in place; only the message
            // changes, and only while no later refresh has started.
            if (version == _loadVersion) StatusMessage = "체결 내역을 불러오지 못했습니다.";
            return;
        }
        // A newer refresh started while this one awaited, so these trades are dropped.
        if (version != _loadVersion) return;

        Trades = trades;
        StatusMessage = trades.Count == 0 ? "기간 내 체결 내역이 없습니다." : string.Empty;

        var total = trades.Sum(t => t.ProfitLoss);
        TotalProfitText = $"{(total >= 0 ? "+" : "")}{total:N0}원";
        TotalProfitBrush = total >= 0 ? UiBrushes.Up : UiBrushes.Down;
        TradeCountText = $"{trades.Count}건";

        // 승률/손익비 — 손익이 0인 체결은 승/패 어느 쪽에도 넣지 않는다.
        var realized = trades.Where(t => t.ProfitLoss != 0).ToList();
        var gain = realized.Where(t => t.ProfitLoss > 0).Sum(t => t.ProfitLoss);
        var loss = -realized.Where(t => t.ProfitLoss < 0).Sum(t => t.ProfitLoss);
        // Example: 3 gains, 1 loss and 1 zero trade give 3 × 100 / 4 = 75.0%.
        WinRateText = realized.Count == 0 ? "-" : $"{realized.Count(t => t.ProfitLoss > 0) * 100.0 / realized.Count:N1}%";
        // With no losses, any gain shows ∞ and no gain shows "-".
        ProfitFactorText = loss == 0 ? (gain > 0 ? "∞" : "-") : $"{gain / loss:N2}";

        // 누적 손익 곡선 — 체결 건당(입력 순서) 1포인트
        var curve = new List<(double x, double y)>(trades.Count);
        decimal running = 0;
        for (var i = 0; i < trades.Count; i++)
        {
            running += trades[i].ProfitLoss;
            // X is the 1-based trade index in input order, not a time.
            curve.Add((i + 1, (double)running));
        }
        EquityCurve = curve;

        DailyRows.Clear();
        decimal cumulative = 0;
        // Trades without a time count in the totals and curve but get no daily row. Groups follow
        // the order in which each date first appears, so the running total follows input order.
        foreach (var g in trades.Where(t => t.Time != null).GroupBy(t => t.Time!.Value.Date))
        {
            var pnl = g.Sum(t => t.ProfitLoss);
            cumulative += pnl;
            DailyRows.Add(new DailyProfitRow
            {
                Date = g.Key,
                ProfitLoss = pnl,
                TradeCount = g.Count(),
                Cumulative = cumulative,
            });
        }

        // Raised only after every figure, the curve and the rows are updated.
        AnalysisChanged?.Invoke(this, EventArgs.Empty);
    }
}
