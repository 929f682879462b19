// Stand-in for Prism's event aggregator: a working publish/subscribe with strong references.
using System.Collections.Concurrent;

namespace Prism.Events;

public abstract class EventBase
{
}

/// <summary>Returned by Subscribe; disposing it removes the subscription.</summary>
public sealed class SubscriptionToken : IDisposable
{
    private Action? _unsubscribe;

    internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<(SubscriptionToken Token, Action<TPayload> Handler)> _subscribers = new();

    /// <summary>
    /// Only this overload exists here; Prism's PubSubEvent also offers Subscribe overloads taking a
    /// ThreadOption, a keep-alive flag and a filter, plus Unsubscribe and Contains.
    /// </summary>
    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        SubscriptionToken? token = null;
        token = new SubscriptionToken(() =>
        {
            lock (_subscribers) _subscribers.RemoveAll(item => ReferenceEquals(item.Token, token));
        });
        lock (_subscribers) _subscribers.Add((token, action));
        return token;
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] handlers;
        lock (_subscribers) handlers = _subscribers.Select(item => item.Handler).ToArray();
        foreach (var handler in handlers) handler(payload);
    }
}

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, EventBase> _events = new();

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new() =>
        (TEventType)_events.GetOrAdd(typeof(TEventType), _ => new TEventType());
}
