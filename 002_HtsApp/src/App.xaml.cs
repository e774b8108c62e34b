/*
 * Builds a generic host and registers shared view models plus either mock or live data services,
 * depending on the UseMock setting, then decides which window to show first. In live mode, after
 * the host starts it subscribes to logout events and checks for an update within a 10-second
 * limit. It then tries refreshing a stored token, then configured auto-login, and falls back to
 * the login window. The fields _host and _loginWindow and the Application.MainWindow property are
 * shared state among the window-switching methods: ShowMainWindow closes and clears the login
 * window, and OnLoggedOut reopens it. Startup, UI-thread and unobserved task exceptions are logged
 * through AppLogService once the host exists; the first two also show a message box and shut down
 * with exit code 1.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Hts.App.Mock;
using Hts.App.Services;
using Hts.App.ViewModels;
using Hts.App.ViewModels.Panels;
using Hts.App.Views;
using Hts.Core.Api;
using Hts.Core.Auth;
using Hts.Core.Models;
using Hts.Core.Realtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Hts.App;

public partial class App : Application
{
    /// <summary>
    /// Null until StartupAsync builds it, so every handler reaches services through ?. and a
    /// failure before Build still gets its message box, just without a log entry.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Set by ShowLoginWindow and cleared by ShowMainWindow, which lets ShowInitialWindowAsync tell
    /// whether the update check already opened a login window.
    /// </summary>
    private LoginWindow? _loginWindow;
    /// <summary>
    /// Read once from configuration; it picks the registration branch, skips login entirely in mock
    /// mode, and is passed into MainViewModel.
    /// </summary>
    private bool _useMock;

    /// <summary>
    /// Nothing awaits this override, so the try/catch around StartupAsync is the only place a
    /// startup exception is caught before it would reach the dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // 자동 업데이트 — Velopack 부트스트랩(설치·업데이트 훅 처리). 업데이트 확인은 RunStartupFlowAsync에서 한다.
        Velopack.VelopackApp.Build().Run();
        base.OnStartup(e);
        // Subscribed before StartupAsync so exceptions raised on the dispatcher during host setup
        // or window creation are also reported.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // fire-and-forget(_ = ...) 경로에서 Task 예외를 로그에 남긴다(GC 직전 백그라운드 예외는
        // 그대로 사라졌다). 기본 동작(프로세스 종료 없음)은 유지.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // While _host is still null the exception is dropped without a log entry; the handler
            // does not mark it observed.
            _host?.Services.GetService<AppLogService>()?.Error("앱", $"백그라운드 작업 예외 ({args.Exception.GetType().Name}): {args.Exception.Message}");
        };

        try
        {
            await StartupAsync(e);
        }
        catch (Exception ex)
        {
            // When the failure happens before or inside Build, _host is null and only the message
            // box reports it.
            _host?.Services.GetService<AppLogService>()?.Error("앱", $"시작 실패 ({ex.GetType().Name}): {ex.Message}");
            System.Windows.MessageBox.Show(ex.ToString(), "HTS 시작 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _host?.Services.GetService<AppLogService>()?.Error("앱", $"UI 스레드 예외 ({e.Exception.GetType().Name}): {e.Exception.Message}");
        System.Windows.MessageBox.Show(e.Exception.ToString(), "HTS 오류", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled prevents WPF's default crash path; the app then shuts down
        // with exit code 1 after the user dismisses the box.
        e.Handled = true;
        Shutdown(1);
    }

    private async Task StartupAsync(StartupEventArgs e)
    {
        // Passing the command-line args makes them a configuration source alongside the JSON file
        // added next.
        var builder = Host.CreateApplicationBuilder(e.Args);

        // 설정 외부화(2단계 M4 #6): appsettings.json에서 base URL·브로커 표시 정보·(선택)자동 로그인.
        // ⚠ 자동 로그인 비밀번호는 사용자 인증값 — 로컬·보호된 설정에서만 사용하고 리포에 커밋 금지.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false, reloadOnChange: false);
        // GetValue<bool> yields false when the key is absent, so live mode is the default.
        _useMock = builder.Configuration.GetValue<bool>("UseMock");

        // 세션 만료(401) 시 로그인 화면으로 — 실연동일 때만 의미 있어 Live 등록 경로에서 연결한다.

        // 자동 로그인 자격은 로그에 적힐 수 있으니 마스킹 대상으로 등록.
        AppLogService.RegisterSensitiveValue(builder.Configuration["AutoLogin:UserId"]);
        // Registered before any log call so these values are masked from the first message onward;
        // when the keys are absent the null values are passed through as they are.
        AppLogService.RegisterSensitiveValue(builder.Configuration["AutoLogin:Password"]);

        // 브랜드 — HTS_BRAND(우선)/BrandId/BrandName에서 창 최소화 문구 등 표시 이름 주입.
        if (!Branding.ApplyPreset(builder.Configuration["HTS_BRAND"] ?? builder.Configuration["BrandId"]))
            Branding.Name = builder.Configuration["BrandName"] ?? Branding.Name;

        var services = builder.Services;

        // 공유 상태 — 샘플/실연동 모드와 무관하게 등록(실연동에서도 워치리스트↔차트·주문 전달).
        services.AddSingleton<SelectedSymbolService>();
        // Registered in both modes alongside the other shared services, outside the mock-only
        // branch.
        services.AddSingleton<MockOrderStore>();
        services.AddSingleton<OrderEventBus>();
        services.AddSingleton<OrderHotkeyBus>();
        services.AddSingleton<OrderDraftService>();
        services.AddSingleton<AppLogService>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<IConfirmDialogService, ConfirmDialogService>();
        services.AddSingleton<IStopOrderDialogService, StopOrderDialogService>();
        services.AddSingleton<PendingStopOrderService>();
        // GetService rather than GetRequiredService because HtsApiClient is registered only in
        // live mode; in mock mode the settings service receives null.
        services.AddSingleton<TradeSettingsService>(sp => new TradeSettingsService(sp.GetService<HtsApiClient>()));

        // 패널 뷰모델(차트는 인스턴스마다 종목·주기가 달라 팩토리로 생성)
        services.AddSingleton<WatchlistViewModel>();
        services.AddSingleton<OrderBookPanelViewModel>();
        services.AddSingleton<ExecutionPanelViewModel>();
        services.AddSingleton<RankingPanelViewModel>();
        services.AddSingleton<OrderPanelViewModel>();
        services.AddSingleton<AccountPanelViewModel>();
        services.AddSingleton<ProfitAnalysisPanelViewModel>();
        services.AddSingleton<LogPanelViewModel>();
        services.AddSingleton<CashPanelViewModel>();
        services.AddSingleton<OvernightPanelViewModel>();
        services.AddSingleton<NoticeReadStore>();
        services.AddSingleton<UiSettingsService>();
        services.AddSingleton<NoticeAlertService>();
        services.AddSingleton<NoticePanelViewModel>();
        services.AddSingleton<SettingsViewModel>();
        // ChatSocket is likewise resolved with GetService, so the chat view model gets null in
        // mock mode, where no socket is registered.
        services.AddSingleton<ChatPanelViewModel>(sp => new ChatPanelViewModel(sp.GetRequiredService<IChatSource>(), sp.GetRequiredService<IUserProfileSource>(), sp.GetService<ChatSocket>(), sp.GetRequiredService<AppLogService>()));
        // Registers a factory delegate, not a view model: each call builds a new chart view model
        // with its own symbol, interval, chart kind and follow flag, while all the sources it uses
        // are container singletons.
        services.AddSingleton<Func<string, string, string, bool, AnalysisChartPanelViewModel>>(sp => (symbolCode, interval, chartKind, followGlobal) => new AnalysisChartPanelViewModel(sp.GetRequiredService<IQuoteSource>(), sp.GetRequiredService<SelectedSymbolService>(), sp.GetRequiredService<IChartCandlesSource>(), sp.GetRequiredService<IStockListProvider>(), sp.GetRequiredService<OrderEventBus>(), symbolCode, interval, chartKind, followGlobal));
        services.AddSingleton(sp => new MainViewModel(
            _useMock,
            sp.GetRequiredService<WatchlistViewModel>(),
            sp.GetRequiredService<OrderPanelViewModel>(),
            sp.GetRequiredService<OrderBookPanelViewModel>(),
            sp.GetRequiredService<ExecutionPanelViewModel>(),
            sp.GetRequiredService<Func<string, string, string, bool, AnalysisChartPanelViewModel>>(),
            sp.GetRequiredService<AccountPanelViewModel>(),
            sp.GetRequiredService<RankingPanelViewModel>(),
            sp.GetRequiredService<ProfitAnalysisPanelViewModel>(),
            sp.GetRequiredService<CashPanelViewModel>(),
            sp.GetRequiredService<OvernightPanelViewModel>(),
            sp.GetRequiredService<ChatPanelViewModel>(),
            sp.GetRequiredService<NoticePanelViewModel>(),
            sp.GetRequiredService<IAccountDataSource>(),
            sp.GetRequiredService<LogPanelViewModel>(),
            userProfileSource: sp.GetRequiredService<IUserProfileSource>(),
            noticeAlertService: sp.GetRequiredService<NoticeAlertService>()));
        // Transient, so each resolution, such as after a logout and a new login, creates a fresh
        // window over the same singleton view models.
        services.AddTransient<MainWindow>();

        // The interfaces required by the registrations above, such as IQuoteSource and
        // IChatSource, come only from these branches, so exactly one must run before Build.
        if (_useMock)
            RegisterMockServices(services);
        else
            RegisterLiveServices(builder.Configuration, services);

        _host = builder.Build();
        // Starting the host also starts any hosted services, in live mode the two socket services,
        // before any window is shown.
        await _host.StartAsync();

        // Saved UI settings are applied before the first window appears.
        _host.Services.GetRequiredService<UiSettingsService>().ApplySaved();
        _host.Services.GetRequiredService<AppLogService>().Info("앱", _useMock ? "앱 시작 (샘플 데이터 모드)" : "앱 시작 (실연동 모드)");

        if (_useMock)
        {
            // 샘플 모드는 엔진·로그인 백엔드 없이 곧장 메인 창(로컬 모의 로그인, 토큰 없음).
            ShowMainWindow();
            // Returning here means mock mode gets no logout subscription, no notification service
            // and no update check.
            return;
        }

        // Both the session events and the order socket can raise LoggedOut; they share one
        // handler, which ignores repeats while the login window is the main window.
        _host.Services.GetRequiredService<SessionEvents>().LoggedOut += OnLoggedOut;
        _host.Services.GetRequiredService<Core.Realtime.OrderEventSocket>().LoggedOut += OnLoggedOut;

        // 알림은 라이브에서만 — 실제(타사 체결)·랭킹 알림의 출처는 엔진 WS(주문 이벤트/상승률) 브리지.
        _host.Services.GetRequiredService<OrderFillNotificationService>();

        await RunStartupFlowAsync();
    }

    /// <summary>샘플 모드 서비스 — 실제 서버 호출 없이 로컬 mock을 쓴다.</summary>
    private static void RegisterMockServices(IServiceCollection services)
    {
        // 업데이트 서비스를 null(비활성)로 — 샘플 모드에서 실제 Velopack 업데이트 확인 방지
        services.AddSingleton(new AppUpdateService(null));

        // The static mock stock list is registered as the instance itself.
        services.AddSingleton<IReadOnlyList<StockInfo>>(MockData.Stocks);
        services.AddSingleton<MockQuoteSource>();
        // IQuoteSource and IExecutionSource both forward to one MockQuoteSource singleton, so
        // quotes and executions come from the same mock state.
        services.AddSingleton<IQuoteSource>(sp => sp.GetRequiredService<MockQuoteSource>());
        services.AddSingleton<IExecutionSource>(sp => sp.GetRequiredService<MockQuoteSource>());
        services.AddSingleton<IStockListProvider, MockStockListProvider>();
        services.AddSingleton<IQuoteSnapshotSource, EmptyQuoteSnapshotSource>();
        services.AddSingleton<IChartCandlesSource, MockChartCandlesSource>();
        services.AddSingleton<IOrderService, MockOrderStoreOrderService>();
        services.AddSingleton<IAccountDataSource, MockAccountDataSource>();
        services.AddSingleton<IProfitAnalysisSource, MockProfitAnalysisSource>();
        services.AddSingleton<IExchangeRateSource, MockExchangeRateSource>();
        services.AddSingleton<IUserProfileSource, MockUserProfileSource>();
        services.AddSingleton<ICashSource, MockCashSource>();
        services.AddSingleton<IOvernightSource, MockOvernightSource>();
        services.AddSingleton<IChatSource, MockChatSource>();
        services.AddSingleton<INoticeSource, MockNoticeSource>();
        services.AddSingleton<ISettingsSource, MockSettingsSource>();
    }

    /// <summary>실연동 — Auth(토큰 저장·로그인)와 API가 엔진 백엔드(ApiBaseUrl)를, 시세 소켓이 QuoteSocketUrl WS를 친다.</summary>
    private static void RegisterLiveServices(IConfiguration configuration, IServiceCollection services)
    {
        var apiBaseUrl = RequireConfig(configuration, "ApiBaseUrl").TrimEnd('/');
        // SocketUrl takes priority; QuoteSocketUrl is required only when SocketUrl is missing, and
        // having neither throws.
        var quoteSocketUrl = configuration["SocketUrl"] ?? RequireConfig(configuration, "QuoteSocketUrl");
        var apiV1Base = apiBaseUrl + "/api/v1/";

        // 개인 bridge IP/domain은 운영상 노출을 줄여 로그 마스킹에 등록한다.
        AppLogService.RegisterSensitiveValue(apiBaseUrl);
        AppLogService.RegisterSensitiveValue(quoteSocketUrl);
        // Hosts are masked separately so they are hidden even when logged without the full URL; a
        // URL that does not parse simply skips this step.
        if (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
            AppLogService.RegisterSensitiveValue(apiUri.Host);
        if (Uri.TryCreate(quoteSocketUrl, UriKind.Absolute, out var quoteUri))
            AppLogService.RegisterSensitiveValue(quoteUri.Host);

        services.AddSingleton<ITokenStore>(_ => new TokenStore());
        services.AddSingleton<SessionEvents>();
        // 자동 업데이트 — manifest/파일 호스팅 경로(서버 UpdateFeedUrl 기준, 설정으로 덮어쓰기 가능).
        services.AddSingleton<AppUpdateService>(_ =>
            new AppUpdateService(configuration["UpdateFeedUrl"] ?? (apiBaseUrl + "/updates/hts")));
        // AuthService's typed client has no AuthRefreshHandler, so login and refresh calls do not
        // pass through the refresh pipeline.
        services.AddHttpClient<AuthService>(client => client.BaseAddress = new Uri(apiV1Base));
        // Transient because the HTTP client factory builds a new handler instance for each handler
        // pipeline it creates.
        services.AddTransient<AuthRefreshHandler>();
        // Every HtsApiClient request passes through AuthRefreshHandler, unlike AuthService.
        services.AddHttpClient<HtsApiClient>(client => client.BaseAddress = new Uri(apiV1Base))
            .AddHttpMessageHandler<AuthRefreshHandler>();
        // 실시간 시세 — 우리 JWT accessToken과 EBEST 토큰(GetEBestTokenAsync)을 각각 콜백으로 넘긴다.
        services.AddSingleton<MarketDataSocket>(sp =>
            new MarketDataSocket(
                quoteSocketUrl,
                _ => Task.FromResult(sp.GetRequiredService<ITokenStore>().Load()?.AccessToken),
                ct => GetEBestTokenAsync(sp, ct)));
        // 주문/체결 실시간 — JWT의 userId·access token으로 접속하고, 만료 시 refresh 후 재접속.
        services.AddSingleton<OrderEventSocket>(sp =>
            new OrderEventSocket(
                apiBaseUrl,
                _ => Task.FromResult(JwtHelper.GetUserId(sp.GetRequiredService<ITokenStore>().Load()?.AccessToken)),
                _ => Task.FromResult(sp.GetRequiredService<ITokenStore>().Load()?.AccessToken),
                ct => sp.GetRequiredService<AuthService>().TryRefreshAsync(sp.GetRequiredService<ITokenStore>(), ct)));
        // 채팅 실시간 — 주문 소켓과 같은 userId·토큰·refresh 콜백.
        services.AddSingleton<ChatSocket>(sp =>
            new ChatSocket(
                apiBaseUrl,
                _ => Task.FromResult(JwtHelper.GetUserId(sp.GetRequiredService<ITokenStore>().Load()?.AccessToken)),
                _ => Task.FromResult(sp.GetRequiredService<ITokenStore>().Load()?.AccessToken),
                ct => sp.GetRequiredService<AuthService>().TryRefreshAsync(sp.GetRequiredService<ITokenStore>(), ct)));
        // These hosted services are started by _host.StartAsync and stopped in OnExit.
        services.AddHostedService<MarketDataSocketService>();
        services.AddHostedService<OrderEventSocketService>();

        // Quotes come from the market data socket through an adapter to the shared IQuoteSource
        // interface.
        services.AddSingleton<IQuoteSource>(sp => new SocketQuoteSourceAdapter(sp.GetRequiredService<MarketDataSocket>()));
        // 체결 리스트는 move-to-bottom 재배열로 대량 삽입을 견디지 못한다(roadmap §0⑬) — null 어댑터로 비활성.
        services.AddSingleton<IExecutionSource, NullExecutionSource>();
        // These registrations cover the same interfaces as the mock branch, so the shared view
        // models resolve in either mode.
        services.AddSingleton<IStockListProvider, ApiStockListProvider>();
        services.AddSingleton<IQuoteSnapshotSource, ApiQuoteSnapshotSource>();
        services.AddSingleton<IChartCandlesSource, ApiChartCandlesSource>();
        services.AddSingleton<IOrderService, ApiOrderService>();
        services.AddSingleton<IAccountDataSource, ApiAccountDataSource>();
        services.AddSingleton<IProfitAnalysisSource, ApiProfitAnalysisSource>();
        services.AddSingleton<IExchangeRateSource, ApiExchangeRateSource>();
        services.AddSingleton<IUserProfileSource, ApiUserProfileSource>();
        services.AddSingleton<ICashSource, ApiCashSource>();
        services.AddSingleton<IOvernightSource, ApiOvernightSource>();
        services.AddSingleton<IChatSource, ApiChatSource>();
        services.AddSingleton<INoticeSource, ApiNoticeSource>();
        services.AddSingleton<ISettingsSource, ApiSettingsSource>();

        // 알림은 WS 브리지(OrderEventSocket)가 실제(타사 체결)·랭킹 출처 — 외부 체결 소스 구독·폴링 없음
        services.AddSingleton<OrderFillNotificationService>();

        // A fresh LoginViewModel per login window, built from the shared AuthService and token
        // store.
        services.AddTransient<LoginViewModel>(sp => new LoginViewModel(
            sp.GetRequiredService<AuthService>(),
            sp.GetRequiredService<ITokenStore>()));
        // Transient, so each ShowLoginWindow call gets a new window with a new view model.
        services.AddTransient<LoginWindow>();
    }

    /// <summary>업데이트 확인 후 저장된 토큰 → 자동 로그인(appsettings.json AutoLogin, dev 편의) → 로그인 화면 순. 저장된 토큰은 refresh를 먼저 시도.</summary>
    private async Task RunStartupFlowAsync()
    {
        // 자동 로그인 전에 Velopack 업데이트 확인 — 확인은 최대 10초까지만 기다린다.
        // 새 버전이 있으면 로그인 없이 업데이트만 받아 즉시 적용·재시작한다.
        var updater = _host!.Services.GetRequiredService<AppUpdateService>();
        // Optional lookup; the update flow still runs if logging is unavailable.
        var log = _host.Services.GetService<AppLogService>();
        // When IsAvailable is false, no window is opened here and the flow goes straight to
        // ShowInitialWindowAsync.
        if (updater.IsAvailable)
        {
            // 내장 로그인창(프로그레스·상태)으로 확인/다운로드 진행을 보인다 — 업데이트 없으면 스피너만 잠깐 돌고 메인으로.
            ShowLoginWindow();
            var vm = _loginWindow!.ViewModel;
            vm.IsUpdating = true;
            // -1 is the value before any download progress exists; it becomes 0 once a download
            // starts.
            vm.UpdateProgressPercent = -1;
            vm.UpdateStatus = "업데이트 확인 중…";
            try
            {
                // The check is raced against a 10-second delay; on timeout the check keeps running
                // unawaited and login proceeds, so a later fault from it can only surface through
                // UnobservedTaskException.
                var check = updater.CheckAsync();
                // A download happens only when the check finished first and returned a non-null
                // update; a null result means no newer version and falls through to the log line
                // below.
                if (await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(10))) == check
                    && await check is { } update)
                {
                    vm.UpdateStatus = $"새 버전 {update.TargetFullRelease.Version} 다운로드 중…";
                    vm.UpdateProgressPercent = 0;
                    await updater.DownloadAsync(update, new Progress<int>(p => vm.UpdateProgressPercent = p));
                    vm.UpdateStatus = "업데이트 적용 후 재시작합니다…";
                    log?.Info("업데이트", $"새 버전 {update.TargetFullRelease.Version} 적용 — 재시작");
                    // The finally block still resets IsUpdating and the status text before this
                    // return, but the login flow is skipped.
                    updater.ApplyAndRestart(update);
                    return;
                }
                log?.Info("업데이트", "최신 버전 확인 완료");
            }
            catch (Exception ex)
            {
                // Any exception from the check or the download is logged as a warning, and startup
                // continues to login.
                log?.Warn("업데이트", $"자동 업데이트 확인 실패 ({ex.GetType().Name}): {ex.Message} — 로그인 진행");
            }
            finally
            {
                vm.IsUpdating = false;
                vm.UpdateStatus = null;
            }
        }

        // The login window may already be open from the update path; ShowInitialWindowAsync reuses
        // it.
        await ShowInitialWindowAsync();
    }

    private async Task ShowInitialWindowAsync()
    {
        // ITokenStore and AuthService are registered only in live mode; this method is reached
        // only after the mock-mode return in StartupAsync.
        var tokenStore = _host!.Services.GetRequiredService<ITokenStore>();
        var authService = _host.Services.GetRequiredService<AuthService>();

        var hasStoredToken = false;
        // Refresh is tried only when a token was stored; a failed refresh falls through to
        // auto-login.
        if (tokenStore.Load() is not null)
            hasStoredToken = await authService.TryRefreshAsync(tokenStore);

        if (!hasStoredToken)
            hasStoredToken = await TryAutoLoginAsync(authService, tokenStore);

        // On success ShowMainWindow also closes any login window; otherwise a login window is
        // opened only if the update path did not already open one.
        if (hasStoredToken)
            ShowMainWindow();
        else if (_loginWindow is null)
            ShowLoginWindow();
    }

    private async Task<bool> TryAutoLoginAsync(AuthService authService, ITokenStore tokenStore)
    {
        // The host's IConfiguration includes the appsettings.json file added in StartupAsync.
        var userId = _host!.Services.GetRequiredService<IConfiguration>()["AutoLogin:UserId"];
        var password = _host.Services.GetRequiredService<IConfiguration>()["AutoLogin:Password"];
        // Both values are required; if either is null or empty, auto-login is skipped without a
        // log entry.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password)) return false;

        try
        {
            // The token is saved only when LoginAsync returns; exceptions other than the two
            // caught below propagate to OnStartup's catch.
            tokenStore.Save(await authService.LoginAsync(userId, password));
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            _host.Services.GetService<AppLogService>()?.Warn("앱", $"자동 로그인 실패 ({ex.GetType().Name}): {ex.Message} — 로그인 화면으로 전환");
            return false;
        }
    }

    private void ShowMainWindow()
    {
        var mainWindow = _host!.Services.GetRequiredService<MainWindow>();
        // The main window is shown before the login window closes, so at least one window stays
        // open throughout the switch.
        MainWindow = mainWindow;

        mainWindow.Show();
        _loginWindow?.Close();
        _loginWindow = null;
    }

    private void ShowLoginWindow()
    {
        _loginWindow = _host!.Services.GetRequiredService<LoginWindow>();
        // Because LoginWindow and its view model are transient, the success handler has to be
        // attached again on every new instance.
        _loginWindow.ViewModel.LoginSucceeded += (_, _) => ShowMainWindow();
        // Making the login window the main window is what lets OnLoggedOut detect that the login
        // screen is already up.
        MainWindow = _loginWindow;
        _loginWindow.Show();
    }

    private void OnLoggedOut(object? sender, EventArgs e)
    {
        // 세션 만료(401, refresh까지 실패) → 로그인 화면으로. 로그인 화면이 떠 있으면 중복 전환 안 함.
        // Invoke(동기) — 로그인 화면이 메인 창 Close보다 먼저 뜨게 해 앱 종료(마지막 창 닫힘)를 방지한다.
        Dispatcher.Invoke(() =>
        {
            // Repeated logout events from either source are ignored once the login window is
            // active.
            if (MainWindow is LoginWindow) return;
            _host?.Services.GetService<AppLogService>()?.Info("앱", "로그아웃 — 로그인 화면으로 전환");
            ShowLoginWindow();
            // ToList copies the window list first, because closing a window changes the Windows
            // collection being enumerated.
            foreach (var window in Windows.OfType<MainWindow>().ToList())
                window.Close();
        });
    }

    /// <summary>EBEST 시세 토큰 — HtsApiClient에서 받는다. API 오류·네트워크 실패(ApiException/HttpRequestException)면
    /// null을 돌려 소켓을 에러 없이 비활성화한다.</summary>
    private static async Task<string?> GetEBestTokenAsync(IServiceProvider sp, CancellationToken ct)
    {
        try
        {
            // Exceptions other than ApiException and HttpRequestException propagate to the socket
            // that called this callback.
            return await sp.GetRequiredService<HtsApiClient>().GetEBestTokenAsync(ct);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing key throws, which reaches OnStartup's catch and exits with code 1; an empty value
    /// passes.
    /// </summary>
    private static string RequireConfig(IConfiguration configuration, string key) =>
        configuration[key] ?? throw new InvalidOperationException($"appsettings.json에 {key} 설정이 필요합니다.");

    /// <summary>
    /// WPF does not wait for an async handler here, so the host is stopped on a pool thread and
    /// waited for; base.OnExit runs only after the host has stopped and been disposed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // _host is null if startup failed before Build, in which case there is nothing to stop.
        if (_host is { } host)
        {
            // Task.Run keeps StopAsync's continuations off the UI thread, which GetResult blocks;
            // awaiting on that thread could otherwise deadlock.
            Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
            host.Dispose();
        }
        base.OnExit(e);
    }
}
