/*
 * Async fetch of a USD exchange-rate quote, which a token can cancel.
 */
using System.Text.Json;
using System.Windows.Threading;
using Hts.App.Panels;
using Hts.App.ViewModels;
using Hts.Core;
using Velopack;

namespace Hts.App.Services;

public interface IExchangeRateSource
{
    Task<ExchangeRateQuote> GetUsdRateAsync(CancellationToken cancellationToken = default);
}
