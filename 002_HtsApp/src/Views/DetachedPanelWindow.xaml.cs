/*
 * Hosts one floating panel's view model in its own top-level window, titled with the panel's title
 * and number, and raises RedockRequested when the user asks to put it back.
 */
using System.Windows;
using global::ScottPlot.WPF;
using Hts.App.ViewModels;
using Hts.Core.Models;

namespace Hts.App.Views;

public partial class DetachedPanelWindow : Window
{
    public DetachedPanelWindow(FloatingPanelViewModel panel)
    {
        Panel = panel;
        InitializeComponent();
        DataContext = panel;
        Title = $"{panel.Panel.Title} [{panel.Panel.Number}]";
    }

    public FloatingPanelViewModel Panel { get; }

    public event EventHandler? RedockRequested;

    private void Redock_Click(object sender, RoutedEventArgs e) =>
        RedockRequested?.Invoke(this, EventArgs.Empty);
}
