/*
 * Keeps a newest-first list of execution ticks for the selected symbol. Ticks arrive from the
 * execution source's observable, are posted to the UI context, filtered by symbol code and
 * inserted at the top. Once the list passes 200 rows, the oldest are dropped. Changing the
 * selected symbol clears the list and recomputes the price format from the new symbol's tick size.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.Styles;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.ViewModels.Panels;

/// <summary>체결 탭의 한 행(시간 내림차순, 최대 200행).</summary>
public sealed class ExecutionRow
{
    public required string TimeText { get; init; }
    public required string PriceText { get; init; }
    public required int Quantity { get; init; }
    public required Brush PriceBrush { get; init; }
}

/// <summary>
/// 종목체결 탭 ViewModel: 선택 종목의 체결틱을 시간 내림차순 200행으로 누적한다.
/// <c>IExecutionSource</c>로 추상화되어 있어 소스가 바뀌어도
/// 코드 변경이 없다.
/// </summary>
public partial class ExecutionPanelViewModel : ObservableObject
{
    private const int MaxRows = 200;

    private readonly IDisposable _executionSubscription;
    /// <summary>
    /// Captured at construction. If it is null, OnExecution posts nothing, so no rows are ever
    /// added.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Used for every price text. It stays N2 until a symbol is set, then comes from that symbol's
    /// tick size.
    /// </summary>
    private string _priceFormat = "N2";

    public ObservableCollection<ExecutionRow> Executions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SymbolName))]
    private StockInfo? _symbol;

    public string? SymbolName => Symbol is { } s
        ? $"{s.EffectiveName} ({s.StCode})"
        : null;

    public ExecutionPanelViewModel(IExecutionSource executionSource,
        SelectedSymbolService selectedSymbol)
    {
        _executionSubscription = executionSource.Executions.Subscribe(
            new ActionObserver<MockExecution>(OnExecution));

        selectedSymbol.Changed += OnSelectedSymbolChanged;
        // Applies a symbol that was already selected before this view model existed.
        if (selectedSymbol.Current is { } initial)
            SetSymbol(initial);
    }

    private void OnSelectedSymbolChanged(object? sender, StockInfo stock)
    {
        SetSymbol(stock);
    }

    private void SetSymbol(StockInfo stock)
    {
        Symbol = stock;
        _priceFormat = PriceFormatHelper.ForTickSize(stock.StTickSize);
        // Cleared so that rows from the previous symbol never mix with the new one.
        Executions.Clear();
    }

    private void OnExecution(MockExecution execution)
    {
        _uiContext?.Post(_ => ApplyExecution(execution), null);
    }

    private void ApplyExecution(MockExecution execution)
    {
        // The check runs on the UI thread against the current Symbol, so ticks queued before a
        // symbol switch are dropped.
        if (Symbol is null || execution.StCode != Symbol.StCode)
            return;

        Executions.Insert(0, new ExecutionRow
        {
            TimeText = execution.Time.ToString("HH:mm:ss"),
            PriceText = execution.Price.ToString(_priceFormat),
            Quantity = execution.Quantity,
            PriceBrush = execution.IsBuy ? UiBrushes.Up : UiBrushes.Down,
        });

        // Removing from the end drops the oldest rows. For example, the 201st insert removes
        // exactly one bottom row.
        while (Executions.Count > MaxRows)
            Executions.RemoveAt(Executions.Count - 1);
    }
}
