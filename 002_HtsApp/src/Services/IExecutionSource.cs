/*
 * Exposes executions as an observable stream for subscribers.
 */
using Hts.App.Mock;

namespace Hts.App.Services;

public interface IExecutionSource
{
    IObservable<MockExecution> Executions { get; }
}
