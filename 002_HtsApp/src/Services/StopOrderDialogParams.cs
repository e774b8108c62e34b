namespace Hts.App.Services;

// LanviniaStopOrderDialog 생성 파라미터.
public sealed record StopOrderDialogParams(
    string StName,
    string SideText,
    bool IsBuy,
    decimal Quantity,
    decimal AvgPrice,
    decimal CurrentPrice,
    decimal ProfitLoss,
    decimal TickSize,
    decimal? KrwPerTick,
    bool IsModify = false,   // 신규 설정이면 false, 기존 설정 변경이면 true.
    decimal InitialProfit = 0m, // IsModify=true 진입 시 기존 설정 금액 사전채움용 — 없으면 0
    decimal InitialLoss = 0m);
