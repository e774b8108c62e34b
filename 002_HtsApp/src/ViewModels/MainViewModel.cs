/*
 * Builds the main window's workspace. Each fixed panel is registered with a default position and
 * size given as fractions of the area. The in-place chart and every dynamic chart are hooked to
 * clone requests. Layout slot view models refresh whenever the workspace reports a slot change.
 * Dynamic chart panels, whether cloned or restored, go through CreateChartPanel, which numbers
 * them from a shared counter. The user name lookup and the notice check start from the constructor
 * without being awaited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.App.ViewModels.Panels;

namespace Hts.App.ViewModels;

/// <summary>메인 창 ViewModel — 워크스페이스에 기본 창을 등록하고, 차트 복제·레이아웃 슬롯·사용자/계좌 표시를 맡는다.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Slots are numbered from 1 up to this value.
    /// </summary>
    private const int LayoutSlotCount = 3;

    private readonly Func<string, string, string, bool, AnalysisChartPanelViewModel> _chartFactory;
    private readonly IAccountDataSource _accountData;
    /// <summary>
    /// Next dynamic chart number; the fixed chart is 2001, so the first clone becomes chart-2002.
    /// </summary>
    private int _nextChartNumber = 2002;

    public MainViewModel(
        bool useMock,
        WatchlistViewModel watchlist,
        OrderPanelViewModel order,
        OrderBookPanelViewModel orderBook,
        ExecutionPanelViewModel executions,
        Func<string, string, string, bool, AnalysisChartPanelViewModel> chartFactory,
        AccountPanelViewModel account,
        RankingPanelViewModel ranking,
        ProfitAnalysisPanelViewModel profitAnalysis,
        CashPanelViewModel cash,
        OvernightPanelViewModel overnight,
        ChatPanelViewModel chat,
        NoticePanelViewModel notice,
        IAccountDataSource accountData,
        LogPanelViewModel log,
        IUserProfileSource? userProfileSource = null,
        NoticeAlertService? noticeAlertService = null)
    {
        IsSampleMode = useMock;
        _chartFactory = chartFactory;
        _accountData = accountData;
        // AccountNumber is read straight from the data source, so this event is what refreshes its
        // binding.
        _accountData.SnapshotChanged += (_, _) => OnPropertyChanged(nameof(AccountNumber));

        Workspace = new WorkspaceViewModel(new LayoutStore());
        // The in-place chart follows the global symbol selection; clones keep their own symbol.
        var chart = chartFactory(null!, null!, null!, true);
        chart.CloneRequested += OnCloneRequested;

        // Default layout as fractions of the workspace area: trading panels on top, account below.
        Workspace.Register(new PanelDescriptor("watchlist", "관심종목", "1001", watchlist), 0, 0, 0.22, 0.62);
        // Arguments are x, y, width, height. The top row tiles left to right: 0.22 is the
        // watchlist's width, 0.42 = 0.22 + 0.2, and the chart ends at 0.62 + 0.38 = 1.
        Workspace.Register(new PanelDescriptor("orderbook", "호가", "1002", orderBook), 0.22, 0, 0.2, 0.62);
        Workspace.Register(new PanelDescriptor("order", "주문", "1003", order), 0.42, 0, 0.2, 0.62);
        Workspace.Register(new PanelDescriptor("chart", "종합차트", "2001", chart), 0.62, 0, 0.38, 0.62);
        Workspace.Register(new PanelDescriptor("account", "계좌", "3001", account), 0, 0.62, 0.42, 0.38);
        Workspace.Register(new PanelDescriptor("executions", "체결", "1004", executions), 0.42, 0.62, 0.2, 0.38);
        Workspace.Register(new PanelDescriptor("ranking", "순위", "1005", ranking), 0.62, 0.62, 0.38, 0.38);
        // These panels start closed and use overlapping placements inside the area.
        Workspace.Register(new PanelDescriptor("profit", "손익분석", "3002", profitAnalysis), 0.15, 0.1, 0.5, 0.6, startClosed: true);
        Workspace.Register(new PanelDescriptor("cash", "입출금", "3003", cash), 0.3, 0.15, 0.35, 0.55, startClosed: true);
        Workspace.Register(new PanelDescriptor("overnight", "오버나잇", "3004", overnight), 0.3, 0.15, 0.4, 0.5, startClosed: true);
        Workspace.Register(new PanelDescriptor("chat", "채팅", "4001", chat), 0.7, 0.3, 0.28, 0.6, startClosed: true);
        Workspace.Register(new PanelDescriptor("notice", "공지사항", "4002", notice), 0.25, 0.15, 0.45, 0.6, startClosed: true);
        Workspace.Register(new PanelDescriptor("log", "로그", "9001", log), 0.2, 0.5, 0.6, 0.45, startClosed: true);

        // Layout restore rebuilds dynamic charts from saved symbol, interval, kind, key and
        // number, so restored charts keep their keys.
        Workspace.DynamicPanelFactory = data => CreateChartPanel(data.SymbolCode, data.Interval, data.ChartKind, data.Key, data.Number);

        // One view model per slot, 1 through 3.
        LayoutSlots = Enumerable.Range(1, LayoutSlotCount).Select(slot => new LayoutSlotViewModel(Workspace, slot)).ToList();
        Workspace.LayoutSlotsChanged += (_, _) =>
        {
            // Each slot re-reads its saved time and whether it can load whenever the workspace
            // reports a change.
            foreach (var slot in LayoutSlots)
                slot.Refresh();
        };

        // Not awaited; the name appears when the lookup completes.
        if (userProfileSource is not null)
            _ = LoadUserAsync(userProfileSource);
        // The caption bell lights while a newer notice than the last one seen exists.
        NoticeAlert = noticeAlertService;
        // Not awaited; HasUnread updates when the check finishes.
        _ = noticeAlertService?.CheckAsync();
    }

    public WorkspaceViewModel Workspace { get; }

    public IReadOnlyList<LayoutSlotViewModel> LayoutSlots { get; }

    /// <summary>샘플 데이터 모드 여부(캡션 표시).</summary>
    public bool IsSampleMode { get; }

    public string AccountNumber => _accountData.AccountNumber;

    public NoticeAlertService? NoticeAlert { get; }

    /// <summary>캡션의 공지 알림 — 공지 창을 열거나 앞으로 가져온다.</summary>
    [RelayCommand]
    private void OpenNotices() => Workspace.OpenOrBringToFront("notice");

    [ObservableProperty]
    private string _userName = string.Empty;

    private async Task LoadUserAsync(IUserProfileSource source)
    {
        // A null profile (lookup failed) leaves the name blank.
        var user = await source.GetUserAsync();
        UserName = user?.UserName ?? string.Empty;
    }

    /// <summary>복제 요청 — 원본의 종목·주기·종류로 새 동적 차트 창을 원본 옆에 띄운다.</summary>
    private void OnCloneRequested(object? sender, EventArgs e)
    {
        // Senders that are not chart states are ignored, and a zero area is rejected because the
        // offsets below are divided by its size.
        if (sender is not IChartPanelState source || Workspace.AreaWidth <= 0 || Workspace.AreaHeight <= 0)
            return;
        var descriptor = CreateChartPanel(source.SymbolCode, source.Interval, source.ChartKindName, null, null);
        // Finds the workspace entry whose content is the sender, so the clone can be placed beside
        // it.
        var origin = Workspace.Panels.FirstOrDefault(p => ReferenceEquals(p.Panel.ViewModel, sender));
        if (origin is null)
        {
            // With no origin found, the clone gets a fixed placement.
            Workspace.AddDynamicPanel(descriptor, 0.3, 0.1, 0.4, 0.5);
            return;
        }
        // Pixels become fractions. An origin at (300, 200) in a 1000×800 area gives (0.33,
        // 0.2875), a 30-pixel offset, and the clone keeps the origin's size.
        Workspace.AddDynamicPanel(descriptor,
            (origin.X + 30) / Workspace.AreaWidth, (origin.Y + 30) / Workspace.AreaHeight,
            origin.Width / Workspace.AreaWidth, origin.Height / Workspace.AreaHeight);
    }

    /// <summary>동적 차트 창 생성(복제·레이아웃 복원 공용). 키·번호가 없으면 새 번호를 붙인다.</summary>
    private PanelDescriptor CreateChartPanel(string? symbolCode, string? interval, string? chartKind, string? key, string? number)
    {
        // A missing or non-numeric number takes the counter. Restoring "2005" sets n to 2005 and
        // raises the counter to at least 2006.
        if (number is null || !int.TryParse(number, out var n))
            n = _nextChartNumber;
        // Restored numbers advance the counter so a later clone never reuses a restored key.
        _nextChartNumber = Math.Max(_nextChartNumber, n + 1);
        // False marks a dynamic chart; symbol, interval and kind may still be null here.
        var chart = _chartFactory(symbolCode!, interval!, chartKind!, false);
        chart.CloneRequested += OnCloneRequested;
        // A given key is kept; otherwise it is built from the number, such as chart-2002. The
        // number also serves as the screen number.
        return new PanelDescriptor(key ?? $"chart-{n}", "종합차트", n.ToString(), chart);
    }
}

/// <summary>레이아웃 슬롯 하나 — 저장/불러오기와 저장 시각 표시.</summary>
public sealed partial class LayoutSlotViewModel : ObservableObject
{
    private readonly WorkspaceViewModel _workspace;

    public LayoutSlotViewModel(WorkspaceViewModel workspace, int slot)
    {
        _workspace = workspace;
        Slot = slot;
    }

    public int Slot { get; }

    /// <summary>
    /// The time comes from the workspace; a slot with nothing saved shows the empty-slot text.
    /// </summary>
    public string SavedAtText => _workspace.LayoutSavedAt(Slot) is DateTime savedAt
        ? $"레이아웃 {Slot}: {savedAt:yy.MM.dd HH:mm} 저장"
        : $"레이아웃 {Slot}: 저장 없음";

    [RelayCommand]
    private void Save() => _workspace.SaveLayout(Slot);

    /// <summary>
    /// Load is enabled only when the slot has a saved layout.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoad))]
    private void Load() => _workspace.LoadLayout(Slot);

    private bool CanLoad() => _workspace.HasLayout(Slot);

    public void Refresh()
    {
        OnPropertyChanged(nameof(SavedAtText));
        // Without this, the Load button would keep the enabled state it had before a save.
        LoadCommand.NotifyCanExecuteChanged();
    }
}
