/*
 * Async fetch of the stock list, the kind of list that SymbolPicker takes as its Stocks.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IStockListProvider
{
    Task<IReadOnlyList<StockInfo>> GetStockListAsync(CancellationToken cancellationToken = default);
}
