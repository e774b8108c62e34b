namespace Hts.Core.Models;

/// <summary>
/// 시장 유형 상수.
/// </summary>
public static class MarketTypes
{
    /// <summary>국내 주식</summary>
    public const string KrStock = "KR_STOCK";
    /// <summary>해외 주식</summary>
    public const string UsStock = "US_STOCK";
    /// <summary>해외 선물</summary>
    public const string Futures = "FUTURES";
    /// <summary>가상자산</summary>
    public const string Crypto = "CRYPTO";
}

/// <summary>
/// 매수/매도 구분 (1=매도, 2=매수).
/// </summary>
public enum BuySell
{
    /// <summary>매도 (1)</summary>
    Sell = 1,
    /// <summary>매수 (2)</summary>
    Buy = 2,
}

/// <summary>
/// 주문 상태 코드.
/// </summary>
public enum OrderStatus
{
    /// <summary>미체결 (1)</summary>
    Pending = 1,
    /// <summary>체결완료 (2)</summary>
    Filled = 2,
    /// <summary>익일 주문 (4)</summary>
    Overnight = 4,
}

/// <summary>
/// 손절 이력 상태 코드 (StopLossHistoryEntry.Status).
/// </summary>
public enum StopLossStatus
{
    /// <summary>손절 완료 (0)</summary>
    Executed = 0,
    /// <summary>사용자 해제 (1)</summary>
    ReleasedByUser = 1,
    /// <summary>사용자 전량 청산 (2)</summary>
    ClearedByUser = 2,
}

/// <summary>
/// 입출금 구분.
/// </summary>
public enum CashGubun
{
    /// <summary>입금 (1)</summary>
    Deposit = 1,
    /// <summary>출금 (2)</summary>
    Withdrawal = 2,
}

/// <summary>
/// 입출금 신청 상태.
/// </summary>
public enum CashStatus
{
    /// <summary>신청 (0)</summary>
    Requested = 0,
    /// <summary>완료 (1)</summary>
    Completed = 1,
    /// <summary>거부 (2)</summary>
    Rejected = 2,
}

/// <summary>
/// 거래 차단 사유 코드.
/// </summary>
public enum TradingGateBlock
{
    /// <summary>허용 (0)</summary>
    None = 0,
    /// <summary>비거래일 (1)</summary>
    NotTradingDay = 1,
    /// <summary>잘못된 운영 시간 설정 (2)</summary>
    InvalidHoursConfig = 2,
    /// <summary>운영 시간 외 (3)</summary>
    OutsideHours = 3,
    /// <summary>전일 휴장일 (4)</summary>
    FullHoliday = 4,
    /// <summary>조기 종료일 (5)</summary>
    EarlyClose = 5,
}
