/*
 * Each page has its own data source, and most sources come as a pair: a mock and an
 * HtsApiClient-backed version. Mock sources either return MockData collections or keep settings in
 * a private field that Update replaces. API sources mostly forward calls, with two exceptions. The
 * profit source merges searched trades with the stock list to fill in names and produce
 * MockTradeEntry rows, so both versions return the same type. The user-profile source turns API
 * and HTTP failures into null.
 */
using Hts.App.Mock;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

// 페이지별 서비스 (ISP) — 각 페이지가 자신의 메서드 묶음만 가진 인터페이스에 의존한다.

/// <summary>야간거래 — SPEC §2-I.</summary>
public sealed class MockOvernightSource : IOvernightSource
{
    /// <summary>
    /// Starts as a default UserSettings. Update swaps the reference, so Get hands back the exact
    /// object last saved, not a copy.
    /// </summary>
    private UserSettings _settings = new();

    /// <summary>
    /// Returns the shared MockData list itself, not a filtered or copied one.
    /// </summary>
    public Task<IReadOnlyList<OvernightOrder>> GetOrdersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(MockData.OvernightOrders);

    public Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_settings);

    public Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        _settings = settings;
        return Task.FromResult("설정이 저장되었습니다.");
    }
}

public sealed class ApiOvernightSource : IOvernightSource
{
    private readonly HtsApiClient _apiClient;

    public ApiOvernightSource(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<IReadOnlyList<OvernightOrder>> GetOrdersAsync(CancellationToken cancellationToken = default)
        => await _apiClient.GetOvernightListAsync(cancellationToken);

    public async Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
        => await _apiClient.GetUserSettingsAsync(cancellationToken);

    public async Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
        => await _apiClient.UpdateUserSettingsAsync(settings, cancellationToken);
}

/// <summary>수익분석 — SPEC §2-H.</summary>
public sealed class MockProfitAnalysisSource : IProfitAnalysisSource
{
    /// <summary>
    /// Rows with a null Time are skipped. Both bounds are inclusive by calendar date, so with start
    /// equal to end every trade on that day passes at any time of day. The results are sorted
    /// oldest first.
    /// </summary>
    public Task<IReadOnlyList<MockTradeEntry>> GetTradesAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<MockTradeEntry>>(
            MockData.Trades
                .Where(t => t.Time is { } time && DateOnly.FromDateTime(time) >= start && DateOnly.FromDateTime(time) <= end)
                .OrderBy(t => t.Time)
                .ToList());
}

/// <summary>종목명 매핑 — TradeHistoryEntry에 StName 필드가 없어 StCode→stName 룩업 (SPEC §6.4-7, 설계서 §5.1.3).</summary>
public sealed class ApiProfitAnalysisSource : IProfitAnalysisSource
{
    private readonly HtsApiClient _apiClient;
    private readonly IStockListProvider _stockListProvider;

    public ApiProfitAnalysisSource(HtsApiClient apiClient, IStockListProvider stockListProvider)
    {
        _apiClient = apiClient;
        _stockListProvider = stockListProvider;
    }

    /// <summary>
    /// The trade search and the stock-list fetch run one after the other, and either failure
    /// propagates to the caller.
    /// </summary>
    public async Task<IReadOnlyList<MockTradeEntry>> GetTradesAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
    {
        // Both dates are formatted with the invariant culture so the query text does not depend on
        // the user's locale.
        var startText = start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var endText = end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var trades = await _apiClient.SearchTradesAsync(startText, endText, cancellationToken);
        var stocks = await _stockListProvider.GetStockListAsync(cancellationToken);
        // ToDictionary throws if two stocks share an StCode.
        var names = stocks.ToDictionary(s => s.StCode, s => s.EffectiveName);
        // An AddTime that fails to parse gives a null Time, and null sorts before every real time
        // in the final ordering. A code missing from the stock list falls back to the raw Jongmok,
        // or to an empty string when Jongmok is null. Gubun 2 maps to IsBuy and PriceType 1 maps
        // to IsMarket.
        return trades.Select(t => new MockTradeEntry
        {
            Time = DateTime.TryParse(t.AddTime, System.Globalization.CultureInfo.InvariantCulture, out var time) ? (DateTime?)time : null,
            StName = names.GetValueOrDefault(t.Jongmok ?? "", t.Jongmok ?? string.Empty),
            IsBuy = t.Gubun == 2,
            Quantity = t.OrderCount,
            Price = t.AveragePrice,
            ProfitLoss = t.ProfitLoss,
            OrderCode = t.OrderCode,
            OrderPrice = t.OrderPrice,
            IsMarket = t.PriceType == 1,
            Commission = t.Commission,
            TotalProfitLoss = t.TotalProfitLoss,
            Overnight = t.Overnight,
            ReceptionStatus = t.ReceptionStatus,
            TreatyCount = t.TreatyCount,
            Balance = t.Balance,
        }).OrderBy(e => e.Time).ToList();
    }
}

/// <summary>실시간+체결 기반 합성 quote (전일 대비·등락률). 미체결/미확인이면 서버가 204 → 빈 목록 (SPEC §B 창12).</summary>
public sealed class ApiQuoteSnapshotSource : IQuoteSnapshotSource
{
    private readonly HtsApiClient _apiClient;

    public ApiQuoteSnapshotSource(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<IReadOnlyList<QuoteSnapshotDto>> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => _apiClient.GetQuoteSnapshotAsync(cancellationToken);
}

/// <summary>HTS 데스크톱 원본에서 quote.xml을 사용한 것과 대응되는 목/초기 단계 구현 (SPEC 창13).</summary>
public sealed class EmptyQuoteSnapshotSource : IQuoteSnapshotSource
{
    /// <summary>
    /// Always completes with a new empty list.
    /// </summary>
    public Task<IReadOnlyList<QuoteSnapshotDto>> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<QuoteSnapshotDto>>([]);
}

/// <summary>설정 — SPEC §2-L.</summary>
public sealed class MockSettingsSource : ISettingsSource
{
    /// <summary>
    /// This field is separate from MockOvernightSource's, so settings saved through one mock never
    /// appear in the other.
    /// </summary>
    private UserSettings _settings = new();

    public Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_settings);

    public Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        _settings = settings;
        return Task.FromResult("설정이 저장되었습니다.");
    }

    /// <summary>
    /// Completes at once without checking either password.
    /// </summary>
    public Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

public sealed class ApiSettingsSource : ISettingsSource
{
    private readonly HtsApiClient _apiClient;

    public ApiSettingsSource(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
        => await _apiClient.GetUserSettingsAsync(cancellationToken);

    public async Task<string> UpdateSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
        => await _apiClient.UpdateUserSettingsAsync(settings, cancellationToken);

    // POST api/user/change-password — 구 PWValid.dll Web 프로젝트 마이그레이션 (백엔드)
    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
        => await _apiClient.ChangePasswordAsync(currentPassword, newPassword, cancellationToken);
}

/// <summary>종목 검색 — SPEC §1.2-2, 설계서 §5.1.1 (목: 내장 25개 / 실제: 서버 DB).</summary>
public sealed class ApiStockListProvider : IStockListProvider
{
    private readonly HtsApiClient _apiClient;

    public ApiStockListProvider(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<IReadOnlyList<StockInfo>> GetStockListAsync(CancellationToken cancellationToken = default)
        => _apiClient.GetStockListAsync(cancellationToken);
}

/// <summary>사용자정보 — SenderDrFrm.aspx.cs Page_Load (설계서 §5.4).</summary>
public sealed class MockUserProfileSource : IUserProfileSource
{
    /// <summary>
    /// Every call returns a new UserInfo with the same fixed values, never null.
    /// </summary>
    public Task<UserInfo?> GetUserAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<UserInfo?>(new UserInfo { UserId = "test", UserName = "테스트", UserLevel = 0 });
}

public sealed class ApiUserProfileSource : IUserProfileSource
{
    private readonly HtsApiClient _apiClient;

    public ApiUserProfileSource(HtsApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Only ApiException and HttpRequestException are turned into null. Cancellation and any other
    /// exception still propagate, and callers must handle a null result.
    /// </summary>
    public async Task<UserInfo?> GetUserAsync(CancellationToken cancellationToken = default)
    {
        // 서버가 계좌 최신화(getUser) 전에 일시적으로 500을 돌려줄 수 있다 (ExceptionHandling 미들웨어).
        // 사용자 정보는 표시 전용이라 조회 실패를 "정보 없음"으로 처리한다 (주문/계좌 호출 측에는 영향 없음).
        try
        {
            // The await has to stay inside the try. Returning the task directly would let its
            // failure escape these catch blocks.
            return await _apiClient.GetUserAsync(cancellationToken);
        }
        catch (ApiException)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }
}
