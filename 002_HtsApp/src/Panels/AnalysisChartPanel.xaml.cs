/*
 * Connects three chart controls to an AnalysisChartPanelViewModel held in DataContext. When a
 * chart asks for older history, the request is forwarded to the view model. A new data context or
 * a CandlesChanged event redraws all three charts from the view model's current candles and
 * prices. The event subscription follows the data context, moving from the old view model to the
 * new one.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class AnalysisChartPanel : UserControl
{
    public AnalysisChartPanel()
    {
        InitializeComponent();

        // Both minute charts share one loader. Without a view model the loader returns a completed
        // task, so scrolling back loads nothing.
        Chart.LoadMoreHistoryAsync = LoadOlderMinuteHistoryAsync;
        UnifiedMinuteChart.LoadMoreHistoryAsync = LoadOlderMinuteHistoryAsync;
        UnifiedDailyChart.LoadMoreHistoryAsync = LoadOlderDailyHistoryAsync;

        DataContextChanged += OnDataContextChanged;
    }

    private Task LoadOlderMinuteHistoryAsync()
        => DataContext is ViewModels.Panels.AnalysisChartPanelViewModel vm
            ? vm.LoadOlderCandlesAsync()
            : Task.CompletedTask;

    private Task LoadOlderDailyHistoryAsync()
        => DataContext is ViewModels.Panels.AnalysisChartPanelViewModel vm
            ? vm.LoadOlderDailyCandlesAsync()
            : Task.CompletedTask;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ViewModels.Panels.AnalysisChartPanelViewModel oldVm)
            oldVm.CandlesChanged -= OnCandlesChanged;

        if (e.NewValue is ViewModels.Panels.AnalysisChartPanelViewModel newVm)
        {
            newVm.CandlesChanged += OnCandlesChanged;
            Redraw(newVm);
        }
    }

    private void OnCandlesChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is ViewModels.Panels.AnalysisChartPanelViewModel vm)
            Redraw(vm);
    }

    private void Redraw(ViewModels.Panels.AnalysisChartPanelViewModel vm)
    {
        Chart.SetExecutions(vm.ExecutionMarkers);
        UnifiedMinuteChart.SetExecutions(vm.ExecutionMarkers);
        Chart.Draw(vm.Candles, vm.LastPrice, vm.PrevClose, vm.ChartKind);
        UnifiedMinuteChart.Draw(vm.Candles, vm.LastPrice, vm.PrevClose, vm.ChartKind);
        // The daily chart always draws candles, whatever ChartKind is, and gets no execution
        // markers.
        UnifiedDailyChart.Draw(vm.DailyCandles, vm.LastPrice, vm.PrevClose, ChartKind.Candle);
    }
}
