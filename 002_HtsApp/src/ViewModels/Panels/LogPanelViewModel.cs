/*
 * Mirrors the application log into a bounded, level-filtered list. Existing entries are copied
 * from a snapshot at construction; later ones arrive through EntryAdded and are appended on the UI
 * context, keeping at most 1000. Three toggles drive the view's filter, and Clear empties both
 * this list and the log service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;

namespace Hts.App.ViewModels.Panels;

public partial class LogPanelViewModel : ObservableObject
{
    private const int MaxEntries = 1000;

    private readonly AppLogService _log;
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    public ObservableCollection<LogEntry> Entries { get; } = new();
    public ICollectionView EntriesView { get; }

    [ObservableProperty]
    private bool _showInfo = true;

    [ObservableProperty]
    private bool _showWarn = true;

    [ObservableProperty]
    private bool _showError = true;

    [ObservableProperty]
    private LogEntry? _latestEntry;

    public LogPanelViewModel(AppLogService log)
    {
        _log = log;

        // This is the collection's shared default view, so the filter also applies to any binding
        // made directly to Entries.
        EntriesView = CollectionViewSource.GetDefaultView(Entries);
        EntriesView.Filter = EntryFilter;

        // The snapshot is copied before subscribing to EntryAdded.
        foreach (var entry in log.Snapshot())
            Entries.Add(entry);
        LatestEntry = Entries.LastOrDefault();

        log.EntryAdded += OnEntryAdded;
    }

    private void OnEntryAdded(LogEntry entry)
    {
        // Posts only when called from a thread other than the captured one; otherwise it adds
        // inline.
        if (_uiContext is not null && _uiContext != SynchronizationContext.Current)
            _uiContext.Post(_ => Add(entry), null);
        else
            Add(entry);
    }

    private void Add(LogEntry entry)
    {
        Entries.Add(entry);
        // Trims from the front, so the oldest entries go first.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
        LatestEntry = entry;
    }

    /// <summary>
    /// Any level other than Info or Warn is governed by ShowError.
    /// </summary>
    private bool EntryFilter(object item) => ((LogEntry)item).Level switch
    {
        AppLogLevel.Info => ShowInfo,
        AppLogLevel.Warn => ShowWarn,
        _ => ShowError,
    };

    /// <summary>
    /// The view does not re-run its filter by itself when a toggle changes, so each toggle
    /// refreshes it.
    /// </summary>
    partial void OnShowInfoChanged(bool value) => EntriesView.Refresh();

    partial void OnShowWarnChanged(bool value) => EntriesView.Refresh();

    partial void OnShowErrorChanged(bool value) => EntriesView.Refresh();

    [RelayCommand]
    private void Clear()
    {
        Entries.Clear();
        _log.Clear();
    }
}
