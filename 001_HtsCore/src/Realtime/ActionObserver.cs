namespace Hts.Core.Realtime;

/// <summary>
/// <see cref="Action{T}"/>로 값을 받는 <see cref="IObserver{T}"/>. 완료·오류는 무시한다.
/// </summary>
public sealed class ActionObserver<T>(Action<T> onNext) : IObserver<T>
{
    public void OnNext(T value) => onNext(value);

    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }
}
