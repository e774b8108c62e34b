/*
 * Exposes a MarketDataSocket as an IQuoteSource by passing its Ticks stream through unchanged,
 * with no buffering or extra subscription.
 */
using System;
using Hts.Core.Models;
using Hts.Core.Realtime;

namespace Hts.App.Services;

public sealed class SocketQuoteSourceAdapter : IQuoteSource
{
    private readonly MarketDataSocket _socket;

    public SocketQuoteSourceAdapter(MarketDataSocket socket)
    {
        _socket = socket;
    }

    public IObservable<QuoteTick> Ticks => _socket.Ticks;
}
