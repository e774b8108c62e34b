/*
 * Keeps the log list scrolled to each newly added entry by listening to the bound view model's
 * Entries collection. That listener is moved to the new view model whenever the data context
 * changes.
 */
using Hts.App.Services;
using Hts.App.ViewModels.Panels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class LogPanel : UserControl
{
    public LogPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is LogPanelViewModel oldVm)
            oldVm.Entries.CollectionChanged -= OnEntriesChanged;
        if (e.NewValue is LogPanelViewModel newVm)
            newVm.Entries.CollectionChanged += OnEntriesChanged;
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add actions are handled; when several items are added at once, only the first one
        // is scrolled to.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems?[0] is not LogEntry last)
            return;
        if (LogList.Items.Contains(last))
            LogList.ScrollIntoView(last);
    }
}
