using System;
using Hts.Core.Models;

namespace Hts.App.Services;

// 현재 선택 종목(루트 윈도우 드롭다운이 설정, 탭이 구독)의 단일 소스.
public sealed class SelectedSymbolService
{
    public StockInfo? Current { get; private set; }

    public event EventHandler<StockInfo>? Changed;

    public void Select(StockInfo stock)
    {
        // Reselecting the same code does nothing, even if other fields differ, so Current keeps
        // the older object and subscribers are not raised.
        if (Current?.StCode == stock.StCode) return;
        Current = stock;
        Changed?.Invoke(this, stock);
    }
}
