using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelneTor.Server.Relay;

/// <summary>
/// Byte-rate limiter for relayed media, one per session-leg direction. A leg
/// that outpaces its bucket is back-pressured rather than dropped,
/// because a live session that silently skips frames is far worse than one
/// that slows down.
/// </summary>
public sealed class TokenBucket
{
    private readonly double _ratePerSecond;
    private readonly double _capacity;
    private readonly TimeProvider _time;
    /// <summary>
    /// The balance and timestamp are unsynchronized, so one instance must not be charged from two
    /// callers at once.
    /// </summary>
    private double _tokens;
    private long _lastTimestamp;

    /// <param name="burstBytes">Also the largest single read this bucket will charge.</param>
    public TokenBucket(long bytesPerSecond, long burstBytes, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bytesPerSecond, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(burstBytes, 1);

        _ratePerSecond = bytesPerSecond;
        _capacity = burstBytes;
        _time = time;
        // The bucket starts full, so the first burstBytes pass without waiting.
        _tokens = burstBytes;
        _lastTimestamp = time.GetTimestamp();
    }

    /// <summary>
    /// Blocks until <paramref name="bytes"/> may pass. A charge larger than
    /// the burst window is clamped to it, otherwise that frame could never be
    /// paid for at any rate.
    /// </summary>
    public async ValueTask ConsumeAsync(int bytes, CancellationToken ct)
    {
        // For example, with a burst of 65536, a 100000-byte read is charged 65536.
        var cost = Math.Min(bytes, _capacity);
        while (true)
        {
            Refill();
            if (_tokens >= cost)
            {
                _tokens -= cost;
                return;
            }

            // For example, at 1000000 B/s a 250000-byte shortfall waits 0.25 s. The 1 ms floor
            // keeps a tiny shortfall from spinning. The loop rechecks after waking.
            var shortfall = (cost - _tokens) / _ratePerSecond;
            var wait = TimeSpan.FromSeconds(Math.Max(shortfall, 0.001));
            await Task.Delay(wait, _time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Accrues tokens for the time that has passed since the last call. Time
    /// that appears to move backwards is ignored rather than draining the
    /// balance.
    /// </summary>
    private void Refill()
    {
        var now = _time.GetTimestamp();
        var elapsed = _time.GetElapsedTime(_lastTimestamp, now).TotalSeconds;
        // The timestamp advances even when elapsed is not positive. Otherwise, after a backward
        // step, accrual would stall until the clock passed the old reading.
        _lastTimestamp = now;
        if (elapsed > 0)
        {
            _tokens = Math.Min(_capacity, _tokens + elapsed * _ratePerSecond);
        }
    }
}
