using Hts.App.Mock;

namespace Hts.App.Services;

/// <summary>체결 단방향 스트림이 없는 구현 — API 모드에서 체결통보 구독 대상이 없을 때 돌려준다(이벤트를 내지 않음).</summary>
public sealed class NullExecutionSource : IExecutionSource
{
    public IObservable<MockExecution> Executions { get; } = new EmptyObservable();

    private sealed class EmptyObservable : IObservable<MockExecution>
    {
        /// <summary>
        /// Never calls the observer, so subscribers see no executions and no completion.
        /// </summary>
        public IDisposable Subscribe(IObserver<MockExecution> observer) => new NullDisposable();

        private sealed class NullDisposable : IDisposable
        {
            /// <summary>
            /// Nothing to release; disposing is always a no-op.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
