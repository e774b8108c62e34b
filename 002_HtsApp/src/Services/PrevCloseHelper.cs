using System;
using System.Threading;
using System.Threading.Tasks;
using Hts.App.Mock;

namespace Hts.App.Services;

// 전일종가 헬퍼: 일봉(1D) 캔들 소스에서 당일 제외 최근 종가 추출.
public static class PrevCloseHelper
{
    // 전일 미상이면 null(호출부가 0% 보류). 마지막 캔들이 오늘이면 제외, 아니면 마지막(= 전일).
    public static async Task<double?> GetAsync(IChartCandlesSource source, string stCode)
    {
        try
        {
            // Asks for at most two daily candles: today's and the one before.
            var candles = await source.GetCandlesAsync(stCode, "1D", TimeSpan.FromDays(1), 2, CancellationToken.None);
            if (candles.Count == 0) return null;
            // A single candle dated today leaves the previous close unknown.
            if (candles[^1].Ohlc.DateTime.Date >= DateTime.Today)
                return candles.Count >= 2 ? candles[^2].Ohlc.Close : null;
            return candles[^1].Ohlc.Close;
        }
        catch
        {
            return null; // 조회 실패 — 등락률 계산 보류
        }
    }
}
