/*
 * Quote ticks as an observable stream, unlike the one-shot snapshot fetch.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

public interface IQuoteSource
{
    /// <summary>시세 틱 스트림.</summary>
    IObservable<QuoteTick> Ticks { get; }
}
