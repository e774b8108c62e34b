/*
 * Backs the watchlist panel. It loads the symbol list once, fills Quotes and a code index, then
 * overlays a price snapshot; live ticks update prices through the UI context captured at
 * construction. A filtered view shows only quotes of the selected market whose names or code
 * contain the filter text, and it refreshes when either changes. Choosing a quote publishes its
 * stock to SelectedSymbolService.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Hts.App.Services;
using Hts.Core.Api;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.ViewModels.Panels;

public partial class WatchlistViewModel : ObservableObject
{
    private readonly IStockListProvider _stockListProvider;
    private readonly IQuoteSnapshotSource _snapshotSource;
    private readonly SelectedSymbolService _selectedSymbol;
    private readonly AppLogService? _log;

    /// <summary>
    /// This is captured on the constructing thread. When there is none, Post is skipped and ticks
    /// never update rows.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _uiContext =
        System.Threading.SynchronizationContext.Current;

    /// <summary>
    /// Maps StCode to its row, so ticks and snapshot entries find their quote without scanning.
    /// Codes with no row are ignored.
    /// </summary>
    private readonly Dictionary<string, QuoteViewModel> _quotesByCode = new();
    private readonly IDisposable _tickSubscription;

    public ObservableCollection<QuoteViewModel> Quotes { get; } = [];

    public ICollectionView QuotesView { get; }

    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// Changing this notifies all four tab flags below and re-runs the filter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKrStockTab), nameof(IsUsStockTab), nameof(IsFuturesTab), nameof(IsCryptoTab))]
    private string _selectedMarketType = "FUTURES";

    // 시장 대분류 탭.
    public bool IsKrStockTab
    {
        get => SelectedMarketType == "KR_STOCK";
        // Assigning false is ignored, so the market changes only when some tab is set to true.
        set { if (value) SelectedMarketType = "KR_STOCK"; }
    }

    public bool IsUsStockTab
    {
        get => SelectedMarketType == "US_STOCK";
        set { if (value) SelectedMarketType = "US_STOCK"; }
    }

    public bool IsFuturesTab
    {
        get => SelectedMarketType == "FUTURES";
        set { if (value) SelectedMarketType = "FUTURES"; }
    }

    public bool IsCryptoTab
    {
        get => SelectedMarketType == "CRYPTO";
        set { if (value) SelectedMarketType = "CRYPTO"; }
    }

    [ObservableProperty]
    private QuoteViewModel? _selectedQuote;

    [ObservableProperty]
    private string? _errorMessage;

    private bool _firstTickLogged;

    public WatchlistViewModel(
        IStockListProvider stockListProvider,
        IQuoteSnapshotSource snapshotSource,
        IQuoteSource quoteSource,
        SelectedSymbolService selectedSymbol,
        AppLogService? log = null)
    {
        _stockListProvider = stockListProvider;
        _snapshotSource = snapshotSource;
        _selectedSymbol = selectedSymbol;
        _log = log;

        QuotesView = CollectionViewSource.GetDefaultView(Quotes);
        QuotesView.Filter = QuoteFilter;

        // The subscription starts before the list loads, so ticks that arrive earlier find no row
        // and are dropped.
        _tickSubscription = quoteSource.Ticks.Subscribe(new ActionObserver<QuoteTick>(OnTick));

        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var stockList = await _stockListProvider.GetStockListAsync();
            foreach (var stock in stockList)
            {
                var vm = new QuoteViewModel(stock);
                Quotes.Add(vm);
                // Because this is an indexer assignment, a duplicate StCode makes the index point
                // at the last row, while both rows stay in Quotes.
                _quotesByCode[stock.StCode] = vm;
            }

            // The first row is auto-selected only when no symbol is chosen yet. Through
            // OnSelectedQuoteChanged, this also publishes it to SelectedSymbolService.
            if (Quotes.Count > 0 && _selectedSymbol.Current is null)
                SelectedQuote = Quotes[0];

            _log?.Info("관심종목", $"종목 {Quotes.Count}건 로드");
            // The snapshot is applied after the rows exist. Its own failures are only logged, and
            // prices then arrive by ticks.
            await ApplySnapshotAsync();
        }
        catch (ApiException ex)
        {
            _log?.Warn("관심종목", $"종목 목록 조회 실패 ({ex.GetType().Name}): {ex.Message}");
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            _log?.Warn("관심종목", $"종목 목록 조회 실패 ({ex.GetType().Name}): {ex.Message}");
            ErrorMessage = "종목 목록을 불러오지 못했습니다.";
        }
    }

    private async Task ApplySnapshotAsync()
    {
        try
        {
            var snapshot = await _snapshotSource.GetSnapshotAsync();
            foreach (var dto in snapshot)
            {
                if (_quotesByCode.TryGetValue(dto.StCode, out var vm))
                    vm.ApplySnapshot(dto);
            }
        }
        catch (Exception ex)
        {
            _log?.Warn("관심종목", $"가격 스냅숏 조회 실패 ({ex.GetType().Name}): {ex.Message} — 실시간 틱 대기로 전환");
        }
    }

    private bool QuoteFilter(object item)
    {
        var quote = (QuoteViewModel)item;

        // The market is checked first, so filter text never reveals rows of another tab. For
        // example, a FUTURES quote stays hidden on the CRYPTO tab even when its code matches.
        if (!string.Equals(quote.Stock.MarketType, SelectedMarketType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var text = FilterText.Trim();
        if (text.Length == 0)
        {
            return true;
        }

        // Matching is case-insensitive against the quote name, stock name, display name or code. A
        // null name simply fails to match.
        return (quote.StName?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
            || (quote.Stock.StName?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
            || (quote.Stock.DisplayName?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
            || quote.StCode.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private void OnTick(QuoteTick tick)
    {
        if (tick.Price is null)
            return;

        if (!_firstTickLogged)
        {
            _firstTickLogged = true;
            _log?.Info("관심종목", "실시간 틱 수신 시작");
        }

        // The lookup and price update run on the captured UI context, which keeps view-model
        // changes on that thread.
        _uiContext?.Post(_ =>
        {
            if (_quotesByCode.TryGetValue(tick.TrKey, out var vm))
                vm.ApplyPrice(tick.Price);
        }, null);
    }

    partial void OnFilterTextChanged(string value) => QuotesView.Refresh();

    partial void OnSelectedMarketTypeChanged(string value) => QuotesView.Refresh();

    partial void OnSelectedQuoteChanged(QuoteViewModel? value)
    {
        // Clearing the selection leaves SelectedSymbolService on its previous symbol.
        if (value is not null)
            _selectedSymbol.Select(value.Stock);
    }
}
