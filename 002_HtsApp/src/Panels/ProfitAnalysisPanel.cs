/*
 * Shows a profit analysis by binding the view model's trades to a grid and plotting its equity
 * curve as a marked line with a zero baseline. It redraws when a view model is attached and on
 * each AnalysisChanged event. The previous view model is detached on each data-context change.
 */
using Hts.App.ViewModels.Panels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class ProfitAnalysisPanel : System.Windows.Controls.UserControl
{
    public ProfitAnalysisPanel()
    {
        InitializeComponent();
        // Disable the plot's mouse interaction so wheel input falls through to the parent.
        EquityPlot.UserInputProcessor.IsEnabled = false;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ProfitAnalysisPanelViewModel oldVm)
            oldVm.AnalysisChanged -= OnAnalysisChanged;
        if (e.NewValue is ProfitAnalysisPanelViewModel newVm)
        {
            newVm.AnalysisChanged += OnAnalysisChanged;
            // Draws at once, so data already held by the new view model appears without waiting
            // for AnalysisChanged.
            Redraw(newVm);
        }
    }

    private void OnAnalysisChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is ProfitAnalysisPanelViewModel vm)
            Redraw(vm);
    }

    private void Redraw(ProfitAnalysisPanelViewModel vm)
    {
        TradesGrid.ItemsSource = vm.Trades;

        var plot = EquityPlot.Plot;
        // Clearing first keeps redraws from stacking curves and baselines; with an empty curve,
        // only the styling is applied.
        plot.Clear();
        if (vm.EquityCurve.Count > 0)
        {
            double[] xs = vm.EquityCurve.Select(p => p.x).ToArray();
            double[] ys = vm.EquityCurve.Select(p => p.y).ToArray();
            var line = plot.Add.Scatter(xs, ys);
            line.MarkerSize = 3;
            line.LineWidth = 1.5f;
            line.LineColor = ScottPlot.Color.FromHex("#14B8A6");
            var zero = plot.Add.HorizontalLine(0);
            zero.LineWidth = 1;
            zero.LineColor = ScottPlot.Color.FromHex("#8A8F98");
            plot.Axes.AutoScale();
        }
        ChartFont.Apply(plot);
        ChartDrawing.FadeFrame(plot);
        EquityPlot.Refresh();
    }
}
