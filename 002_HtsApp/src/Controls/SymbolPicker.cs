/*
 * A popup stock picker: the Stocks list feeds market-type filter tabs and a text search, and
 * committing a result writes SelectedStock. Setting Stocks rebuilds the tabs and the result list,
 * while changing SelectedStock only refreshes the button label. The _selectedType field is shared
 * by the tab handlers and RefreshResults, with null meaning no type filter. Opening the popup
 * clears the search box and moves focus into it. The Down, Enter and Escape keys route between the
 * box, the list and the button, and every commit closes the popup before it sets the selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Hts.Core.Models;

namespace Hts.App.Controls;

public partial class SymbolPicker : UserControl, IComponentConnector
{
    /// <summary>
    /// Caps the visible results: a query matching more stocks shows only the first 100, in Stocks
    /// order, after filtering.
    /// </summary>
    private const int MaxResults = 100;
    /// <summary>
    /// Label of the tab whose type is null, which clears the market-type filter.
    /// </summary>
    private const string AllFilter = "전체";

    /// <summary>
    /// Display names for known market types; TypeLabel falls back to the raw market type for any
    /// key not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TypeLabels = new Dictionary<string, string>
    {
        ["KR_STOCK"] = "국내",
        ["US_STOCK"] = "해외",
        ["FUTURES"] = "선물",
        ["CRYPTO"] = "코인",
    };

    /// <summary>
    /// Tab order: a type not listed gets index 4, so it sorts after CRYPTO at 3. Because OrderBy is
    /// stable, unlisted types keep their first-seen order among themselves.
    /// </summary>
    private static readonly string[] TypeOrder = { "KR_STOCK", "US_STOCK", "FUTURES", "CRYPTO" };

    /// <summary>
    /// Only replacing the list fires OnStocksChanged; adding to or removing from the same list
    /// instance rebuilds nothing.
    /// </summary>
    public static readonly DependencyProperty StocksProperty =
        DependencyProperty.Register(nameof(Stocks), typeof(IReadOnlyList<StockInfo>),
            typeof(SymbolPicker), new PropertyMetadata(null, OnStocksChanged));

    /// <summary>
    /// BindsTwoWayByDefault lets a plain binding on SelectedStock receive the value set by
    /// CommitSelection.
    /// </summary>
    public static readonly DependencyProperty SelectedStockProperty =
        DependencyProperty.Register(nameof(SelectedStock), typeof(StockInfo),
            typeof(SymbolPicker),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedStockChanged));

    public IReadOnlyList<StockInfo>? Stocks
    {
        get => (IReadOnlyList<StockInfo>?)GetValue(StocksProperty);
        set => SetValue(StocksProperty, value);
    }

    public StockInfo? SelectedStock
    {
        get => (StockInfo?)GetValue(SelectedStockProperty);
        set => SetValue(SelectedStockProperty, value);
    }

    private string? _selectedType;

    public SymbolPicker()
    {
        InitializeComponent();
        // Sets the placeholder label here, because OnSelectedStockChanged does not fire while the
        // value stays at its default null.
        UpdateSymbolLabel();
    }
    private static void OnStocksChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SymbolPicker)d).RebuildTypeFilters();

    private static void OnSelectedStockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SymbolPicker)d).UpdateSymbolLabel();

    private void UpdateSymbolLabel()
    {
        SymbolLabel.Text = SelectedStock is { } s ? $"{s.EffectiveName} ({s.StCode})" : "종목 선택";
    }

    private void RebuildTypeFilters()
    {
        // Old tabs are discarded on every rebuild, along with their Checked handlers, which
        // captured the old type values.
        TypeFilterPanel.Children.Clear();
        var types = (Stocks ?? Array.Empty<StockInfo>()).Select(s => s.MarketType).Distinct().OrderBy(t =>
        {
            var index = Array.IndexOf(TypeOrder, t);
            return index < 0 ? TypeOrder.Length : index;
        }).ToList();
        // With zero or one market type a filter adds nothing, so the panel is hidden and any stale
        // filter is cleared before the list refreshes.
        if (types.Count <= 1)
        {
            _selectedType = null;
            TypeFilterPanel.Visibility = Visibility.Collapsed;
            RefreshResults();
            return;
        }
        TypeFilterPanel.Visibility = Visibility.Visible;
        // The chosen filter survives a Stocks change only if that type still occurs; otherwise it
        // falls back to the all tab.
        if (_selectedType != null && !types.Contains(_selectedType))
            _selectedType = null;

        AddTypeTab(AllFilter, null, _selectedType == null);

        foreach (var type in types)
        {
            AddTypeTab(TypeLabel(type), type, _selectedType == type);
        }
        RefreshResults();
    }

    private void AddTypeTab(string label, string? type, bool isChecked)
    {
        // The tabs share one parent panel and have no GroupName, so checking one unchecks the
        // others.
        var tab = new RadioButton
        {
            Content = label,
            Style = (Style)FindResource("SmallTextTab"),
            Margin = new Thickness(0, 0, 10, 0),
            IsChecked = isChecked,
        };
        // IsChecked is set in the initializer before this handler is attached, so building the
        // tabs triggers no refresh per tab; RebuildTypeFilters refreshes once at the end.
        tab.Checked += (_, _) =>
        {
            _selectedType = type;
            RefreshResults();
        };
        TypeFilterPanel.Children.Add(tab);
    }

    private static string TypeLabel(string marketType) => TypeLabels.TryGetValue(marketType, out var label) ? label : marketType;

    private void RefreshResults()
    {
        // Trimming makes whitespace-only text count as no query, so the list shows the unfiltered
        // set.
        var query = SearchBox.Text.Trim();
        IEnumerable<StockInfo> source = Stocks ?? Array.Empty<StockInfo>();
        if (_selectedType != null)
        {
            source = source.Where(s => s.MarketType == _selectedType);
        }
        if (query.Length > 0)
        {
            // Case-insensitive substring match on either the name or the code; for example, the
            // query "ab" matches the code "XAB1".
            source = source.Where(s =>
                s.EffectiveName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                s.StCode.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        var results = source.Take(MaxResults).Select(s => new Entry(s, TypeLabel(s.MarketType))).ToList();
        ResultList.ItemsSource = results;
        // Shows either the list or the empty text, never both.
        ResultList.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = results.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PickerButton_Click(object sender, RoutedEventArgs e) => PickerPopup.IsOpen = true;

    private void PickerPopup_Opened(object? sender, EventArgs e)
    {
        // If the box held text, clearing it fires TextChanged, which refreshes the list to the
        // full filtered set.
        SearchBox.Text = string.Empty;
        // Focus is queued on the dispatcher at Input priority instead of being set directly, so it
        // runs after the Opened handling finishes.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Func<IInputElement?>(() => Keyboard.Focus(SearchBox)));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshResults();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down when ResultList.HasItems:
                // Selects the first item before moving focus to it, so a following Enter in the
                // list has a SelectedItem to commit.
                ResultList.SelectedIndex = 0;
                FocusResultItem(0);
                e.Handled = true;
                break;
            case Key.Enter when ResultList.HasItems:
                // Enter from the search box always commits the first result, whatever is
                // highlighted.
                CommitSelection((Entry)ResultList.Items[0]);
                e.Handled = true;
                break;
            case Key.Escape:
                ClosePopup();
                e.Handled = true;
                break;
        }
    }

    private void ResultList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // When nothing is selected, Enter is left unhandled.
            case Key.Enter when ResultList.SelectedItem is Entry entry:
                CommitSelection(entry);
                e.Handled = true;
                break;
            case Key.Escape:
                ClosePopup();
                e.Handled = true;
                break;
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultList.SelectedItem is Entry entry)
            CommitSelection(entry);
    }

    /// <summary>
    /// ContainerFromIndex returns null when the item's container has not been generated yet; in
    /// that case the ListBox itself takes focus.
    /// </summary>
    private void FocusResultItem(int index)
    {
        if (ResultList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
            item.Focus();
        else
            ResultList.Focus();
    }

    private void CommitSelection(Entry entry)
    {
        // The popup closes and focus returns to the button before SelectedStock changes, so the
        // label update and any binding run with the popup already shut.
        ClosePopup();
        SelectedStock = entry.Stock;
    }

    private void ClosePopup()
    {
        PickerPopup.IsOpen = false;
        PickerButton.Focus();
    }

    /// <summary>
    /// Pairs each stock with its market-type display label for the result list.
    /// </summary>
    private sealed record Entry(StockInfo Stock, string TypeLabel);
}
