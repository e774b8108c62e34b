/*
 * Simulates a market feed for a fixed list of symbols. The constructor builds random-walk state
 * for each symbol and starts a background loop at once. Every 500 ms each symbol moves its price,
 * publishes a price tick and an order-book tick to tick observers, and sometimes publishes an
 * execution. One lock guards both observer lists, and callbacks run on the loop's thread-pool
 * thread outside that lock. Dispose cancels the loop and waits up to two seconds for it to finish.
 */
using Hts.App.Services;
using Hts.Core.Models;

namespace Hts.App.Mock;

/// <summary>
/// 목(mock) 시세 소스. BackgroundService 대신 생성 시점에 Task.Run으로 자체 루프를 시작하고,
/// Dispose 시 Cancel + 대기(최대 2초)로 깔끔하게 정리한다.
/// </summary>
public sealed class MockQuoteSource : IQuoteSource, IExecutionSource, IObservable<QuoteTick>, IObservable<MockExecution>, IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(500);

    private readonly List<IObserver<QuoteTick>> _tickObservers = [];
    private readonly List<IObserver<MockExecution>> _executionObservers = [];
    /// <summary>
    /// Guards both observer lists; subscription handles use the same object when they remove
    /// themselves.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Mutated only by the loop, so it needs no lock.
    /// </summary>
    private readonly List<SymbolState> _states;
    private readonly Task _loop;

    public MockQuoteSource(IReadOnlyList<StockInfo> stocks)
    {
        _states = stocks.Select(s => new SymbolState(s)).ToList();
        // The loop starts immediately, so ticks produced before anyone subscribes go to no one.
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Both properties return this; the element type picks which Subscribe overload a subscriber
    /// reaches.
    /// </summary>
    public IObservable<QuoteTick> Ticks => this;
    public IObservable<MockExecution> Executions => this;

    public IDisposable Subscribe(IObserver<QuoteTick> observer)
    {
        lock (_gate) _tickObservers.Add(observer);
        // The handle keeps the list and the gate so it can remove this observer under the same
        // lock.
        return new Subscription<QuoteTick>(_tickObservers, _gate, observer);
    }

    public IDisposable Subscribe(IObserver<MockExecution> observer)
    {
        lock (_gate) _executionObservers.Add(observer);
        return new Subscription<MockExecution>(_executionObservers, _gate, observer);
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(TickInterval);
        try
        {
            // Cancellation makes the wait throw OperationCanceledException, which the catch below
            // swallows so the loop ends quietly.
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                foreach (var state in _states)
                {
                    // The price moves first, so the price tick and the order-book tick for this
                    // pass describe the same new price.
                    state.NextPrice();
                    Publish(_tickObservers, state.CreatePriceTick());
                    Publish(_tickObservers, state.CreateOrderBookTick());
                    // About one symbol step in four also emits an execution.
                    if (Random.Shared.NextDouble() < 0.25)
                        Publish(_executionObservers, state.CreateExecution());
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Publish<T>(List<IObserver<T>> observers, T value)
    {
        IObserver<T>[] snapshot;
        // Copying under the lock lets observers subscribe or unsubscribe from inside OnNext
        // without changing the list being enumerated.
        lock (_gate) snapshot = [.. observers];
        foreach (var observer in snapshot) observer.OnNext(value);
    }

    public void Dispose()
    {
        // The loop is cancelled and awaited before the token source is disposed. An exception
        // thrown by an observer faults the loop task, and its AggregateException is swallowed
        // here.
        _cts.Cancel();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _cts.Dispose();
    }

    private sealed class Subscription<T>(List<IObserver<T>> observers, object gate, IObserver<T> observer) : IDisposable
    {
        /// <summary>
        /// Nulled on first disposal.
        /// </summary>
        private IObserver<T>? _observer = observer;

        public void Dispose()
        {
            // Only the first Dispose call, even if two run at once, gets the observer back and
            // removes it.
            var observer = Interlocked.Exchange(ref _observer, null);
            if (observer is null) return;
            lock (gate) observers.Remove(observer);
        }
    }

    /// <summary>
    /// Holds one symbol's random-walk price, the session open, high and low, and cumulative volume.
    /// </summary>
    private sealed class SymbolState
    {
        private readonly StockInfo _stock;
        private readonly decimal _tickSize;
        private readonly decimal _prevClose;

        public decimal Price { get; private set; }
        public decimal Open { get; }
        public decimal High { get; private set; }
        public decimal Low { get; private set; }
        public long TotalVolume { get; private set; }

        public SymbolState(StockInfo stock)
        {
            _stock = stock;
            _tickSize = MockData.TickSizeOf(stock);
            // The base price is the reference for the day's change, and open, high and low all
            // start from it.
            _prevClose = MockData.BasePrice(stock.StCode);
            Price = _prevClose;
            Open = _prevClose;
            High = _prevClose;
            Low = _prevClose;
        }

        public void NextPrice()
        {
            // Next's upper bound is exclusive, so the move is -5 to +5 ticks. Example: 100.00 with
            // a 0.25 tick and a step of -3 gives 99.25.
            var steps = Random.Shared.Next(-5, 6);
            // The price never falls below one tick, which keeps it positive.
            Price = Math.Max(_tickSize, Price + steps * _tickSize);
            High = Math.Max(High, Price);
            Low = Math.Min(Low, Price);
            // Volume only grows, by 50 to 499 each step.
            TotalVolume += Random.Shared.Next(50, 500);
        }

        public QuoteTick CreatePriceTick()
        {
            // The rate is the percent change from the base price, rounded to two places and 0 when
            // the base is 0. Example: base 100 and price 101.5 give a diff of 1.5 and a rate of
            // 1.50. The sign code is chosen by whether diff is above, below or at zero.
            var diff = Price - _prevClose;
            return new QuoteTick
            {
                TrCode = "OVC",
                TrKey = _stock.StCode,
                Price = new PriceTickBody
                {
                    CurPrice = Price,
                    YDiffPrice = diff,
                    ChangeRate = _prevClose == 0m ? 0m : Math.Round(diff / _prevClose * 100m, 2),
                    YDiffSign = diff > 0m ? "2" : diff < 0m ? "5" : "3",
                    Open = Open,
                    High = High,
                    Low = Low,
                    Volume = TotalVolume,
                },
            };
        }

        /// <summary>
        /// Builds five levels on each side, spaced one tick apart and stepping away from the
        /// current price, each with its own random remaining quantity and count.
        /// </summary>
        public QuoteTick CreateOrderBookTick() => new()
        {
            TrCode = "OVH",
            TrKey = _stock.StCode,
            OrderBook = new OrderBookBody
            {
                OfferPrice1 = Price + _tickSize, OfferRemain1 = Remain(), OfferCount1 = Count(),
                OfferPrice2 = Price + _tickSize * 2, OfferRemain2 = Remain(), OfferCount2 = Count(),
                OfferPrice3 = Price + _tickSize * 3, OfferRemain3 = Remain(), OfferCount3 = Count(),
                OfferPrice4 = Price + _tickSize * 4, OfferRemain4 = Remain(), OfferCount4 = Count(),
                OfferPrice5 = Price + _tickSize * 5, OfferRemain5 = Remain(), OfferCount5 = Count(),
                BidPrice1 = Price - _tickSize, BidRemain1 = Remain(), BidCount1 = Count(),
                BidPrice2 = Price - _tickSize * 2, BidRemain2 = Remain(), BidCount2 = Count(),
                BidPrice3 = Price - _tickSize * 3, BidRemain3 = Remain(), BidCount3 = Count(),
                BidPrice4 = Price - _tickSize * 4, BidRemain4 = Remain(), BidCount4 = Count(),
                BidPrice5 = Price - _tickSize * 5, BidRemain5 = Remain(), BidCount5 = Count(),
            },
        };

        /// <summary>
        /// The price is the current price one tick below, equal or one tick above; the quantity
        /// runs 1 to 15, and the side is a coin flip.
        /// </summary>
        public MockExecution CreateExecution() => new()
        {
            StCode = _stock.StCode,
            Price = Price + Random.Shared.Next(-1, 2) * _tickSize,
            Quantity = Random.Shared.Next(1, 16),
            Time = DateTime.Now,
            IsBuy = Random.Shared.NextDouble() < 0.5,
        };

        /// <summary>
        /// Remaining quantities run 1 to 199 and counts 1 to 9, since Next's upper bound is
        /// exclusive.
        /// </summary>
        private static decimal Remain() => Random.Shared.Next(1, 200);
        private static decimal Count() => Random.Shared.Next(1, 10);
    }
}
