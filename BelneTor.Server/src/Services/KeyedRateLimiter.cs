namespace BelneTor.Server.Services;

/// <summary>
/// Allows <c>limit</c> events per key inside a sliding window. The table holds at most
/// <c>maxKeys</c> keys; when it is full even after pruning, a new key is refused.
/// Thread-safe on its own.
/// </summary>
public sealed class KeyedRateLimiter(int limit, TimeSpan window, int maxKeys, TimeProvider time)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Queue<DateTimeOffset>> _events = new(StringComparer.Ordinal);

    /// <summary>Records one event and returns true, or returns false when the key is at its limit.</summary>
    public bool TryAcquire(string key)
    {
        var now = time.GetUtcNow();
        lock (_gate)
        {
            if (!_events.TryGetValue(key, out var events))
            {
                if (_events.Count >= maxKeys)
                {
                    PruneLocked(now);
                    if (_events.Count >= maxKeys)
                        return false;
                }
                _events[key] = events = new Queue<DateTimeOffset>();
            }
            Expire(events, now);
            if (events.Count >= limit)
                return false;
            events.Enqueue(now);
            return true;
        }
    }

    public bool IsLimited(string key) => RetryAfter(key) is not null;

    /// <summary>Null unless the key is at its limit; otherwise the time until its oldest event leaves the window.</summary>
    public TimeSpan? RetryAfter(string key)
    {
        var now = time.GetUtcNow();
        lock (_gate)
        {
            if (!_events.TryGetValue(key, out var events))
                return null;
            Expire(events, now);
            return events.Count >= limit ? events.Peek() + window - now : null;
        }
    }

    /// <summary>Drops keys with no event left inside the window.</summary>
    public void Prune()
    {
        lock (_gate)
            PruneLocked(time.GetUtcNow());
    }

    private void PruneLocked(DateTimeOffset now)
    {
        foreach (var (key, events) in _events)
        {
            Expire(events, now);
            if (events.Count == 0)
                _events.Remove(key);
        }
    }

    private void Expire(Queue<DateTimeOffset> events, DateTimeOffset now)
    {
        while (events.Count > 0 && events.Peek() + window <= now)
            events.Dequeue();
    }
}
