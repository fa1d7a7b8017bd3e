using System.Collections.Concurrent;

namespace BelneTor.Core.Security;

/// <summary>
/// Rate limiter for incoming connection attempts.
/// Tracks failed attempts per device ID with a sliding window.
/// After MaxAttempts failures within WindowSeconds, blocks further attempts.
/// </summary>
public sealed class ConnectionRateLimiter
{
    private readonly int _maxAttempts;
    private readonly TimeSpan _window;
    /// <summary>
    /// Keys leave only through ResetDevice. Pruning can empty a device's list but keeps its key.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceAttempts> _attempts = new();

    public ConnectionRateLimiter(int maxAttempts = 5, int windowSeconds = 300)
    {
        _maxAttempts = maxAttempts;
        _window = TimeSpan.FromSeconds(windowSeconds);
    }

    /// <summary>
    /// Returns true if the device ID is currently blocked due to too many failed attempts.
    /// </summary>
    public bool IsBlocked(string deviceId)
    {
        if (!_attempts.TryGetValue(deviceId, out var record))
            return false;

        PruneExpired(record);

        // With the defaults, the 5th failure within 300 s blocks the device.
        return record.Timestamps.Count >= _maxAttempts;
    }

    /// <summary>
    /// Returns the remaining block duration, or null if not blocked.
    /// </summary>
    public TimeSpan? GetBlockTimeRemaining(string deviceId)
    {
        if (!_attempts.TryGetValue(deviceId, out var record))
            return null;

        PruneExpired(record);

        DateTime lastToAgeOut;
        // Under the record's lock, like every other use of its list, so a concurrent failure
        // cannot change it while it is read.
        lock (record)
        {
            if (record.Timestamps.Count < _maxAttempts)
                return null;

            // The block lasts until fewer than the maximum failures remain in the window. Example:
            // failures at 0–40 s with a 300 s window, checked at 100 s, leave 200 s remaining; with
            // two failures more than the maximum, the third oldest has to age out.
            lastToAgeOut = record.Timestamps.Order().ElementAt(record.Timestamps.Count - _maxAttempts);
        }
        var expiry = lastToAgeOut + _window;
        var remaining = expiry - DateTime.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    /// <summary>
    /// Records a failed connection attempt for the given device ID.
    /// </summary>
    public void RecordFailedAttempt(string deviceId)
    {
        var record = _attempts.GetOrAdd(deviceId, _ => new DeviceAttempts());
        // Locking the record stops concurrent failures from corrupting its list. PruneExpired
        // takes the same lock again, which Monitor allows.
        lock (record)
        {
            PruneExpired(record);
            // Failures recorded while blocked still count, so repeated failures keep the device
            // blocked after the oldest one ages out.
            record.Timestamps.Add(DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Clears all rate limit entries for a device ID (used after successful auth).
    /// </summary>
    public void ResetDevice(string deviceId)
    {
        _attempts.TryRemove(deviceId, out _);
    }

    private void PruneExpired(DeviceAttempts record)
    {
        var cutoff = DateTime.UtcNow - _window;
        lock (record)
        {
            record.Timestamps.RemoveAll(t => t < cutoff);
        }
    }

    private sealed class DeviceAttempts
    {
        public List<DateTime> Timestamps { get; } = new();
    }
}
