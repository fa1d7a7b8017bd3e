/*
 * Issues and redeems one-shot approval keys. TryIssue validates the ids, draws a random key and
 * stores only its SHA-256 with an expiry, under a lock that also prunes and enforces capacity.
 * TryConsume checks key presence, session, expiry, key hash and device in that order. It removes
 * the entry on expiry, on success or after too many failures, each time only if the id still maps
 * to that same Entry instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using BelneTor.Core.Protocol;

namespace BelneTor.Core.Security;

public sealed record PendingApproval(string SessionId, string ViewerDeviceId, ConnectionPermissions Permissions, DateTimeOffset ExpiresAt);

/// <summary>One-shot sessions approved locally by the operator. The 32-byte random key is returned only by
/// TryIssue and only its SHA-256 is kept; a viewer must present the exact key before the expiry. Repeated failed
/// proofs burn the session, expired entries are pruned on every issue and the table is capacity bounded.</summary>
public sealed class PendingSessionApprovals
{
    /// <summary>
    /// Also sizes the stackalloc buffer for the presented key's SHA-256, which is 32 bytes, so the
    /// two uses are tied to this one value.
    /// </summary>
    public const int KeySize = 32;
    public const int MaxPending = 32;
    public const int MaxFailedAttempts = 3;
    public const int MaxSessionIdLength = 64;
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(60);
    private readonly TimeProvider _time;
    private readonly TimeSpan _lifetime;
    private readonly ConcurrentDictionary<string, Entry> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes prune, capacity check and insert so concurrent issuers cannot push the table past
    /// MaxPending; TryConsume does not take it.
    /// </summary>
    private readonly object _issueLock = new();

    private sealed class Entry(PendingApproval approval, byte[] keyHash)
    {
        public PendingApproval Approval { get; } = approval;
        public byte[] KeyHash { get; } = keyHash;
        /// <summary>
        /// A field, not a property, so Interlocked.Increment can take it by ref.
        /// </summary>
        public int Failures;
    }

    public PendingSessionApprovals(TimeProvider? timeProvider = null, TimeSpan? lifetime = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _lifetime = lifetime ?? DefaultLifetime;
    }

    public int Count => _pending.Count;

    public bool TryIssue(string sessionId, string viewerDeviceId, ConnectionPermissions permissions, [NotNullWhen(true)] out byte[]? key)
    {
        key = null;
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > MaxSessionIdLength || string.IsNullOrWhiteSpace(viewerDeviceId)) return false;
        var candidate = RandomNumberGenerator.GetBytes(KeySize);
        // Example: issued at 12:00:00 with the default 60 s lifetime it expires at 12:01:00; a
        // consume at exactly that instant is already expired because the check uses >=.
        var entry = new Entry(new PendingApproval(sessionId, viewerDeviceId, permissions, _time.GetUtcNow() + _lifetime), SHA256.HashData(candidate));
        lock (_issueLock)
        {
            PruneExpired();
            // A duplicate session id fails rather than replacing the existing key.
            if (_pending.Count >= MaxPending || !_pending.TryAdd(sessionId, entry))
            {
                CryptographicOperations.ZeroMemory(candidate);
                return false;
            }
        }
        key = candidate;
        return true;
    }

    public ApprovalResult TryConsume(string? sessionId, string deviceId, byte[]? presentedKey, [NotNullWhen(true)] out PendingApproval? approval)
    {
        approval = null;
        // A missing key is rejected before the session is looked up, so it does not count toward
        // the failure limit.
        if (presentedKey is null || presentedKey.Length == 0) return ApprovalResult.MissingKey;
        if (string.IsNullOrEmpty(sessionId) || !_pending.TryGetValue(sessionId, out var entry)) return ApprovalResult.UnknownSession;
        if (_time.GetUtcNow() >= entry.Approval.ExpiresAt)
        {
            _pending.TryRemove(new KeyValuePair<string, Entry>(sessionId, entry));
            return ApprovalResult.Expired;
        }
        Span<byte> presentedHash = stackalloc byte[KeySize];
        SHA256.HashData(presentedKey, presentedHash);
        // A key of the wrong length is still hashed and counts as a failure like a wrong key; the
        // hash comparison runs in fixed time.
        if (presentedKey.Length != KeySize || !CryptographicOperations.FixedTimeEquals(presentedHash, entry.KeyHash))
        {
            RegisterFailure(sessionId, entry);
            return ApprovalResult.InvalidKey;
        }
        // The device is checked only after a correct key, and a mismatch also counts as a failure.
        if (!string.Equals(deviceId, entry.Approval.ViewerDeviceId, StringComparison.Ordinal))
        {
            RegisterFailure(sessionId, entry);
            return ApprovalResult.DeviceMismatch;
        }
        // If two valid consumers race, only one removal succeeds and the other gets
        // UnknownSession, keeping the key single-use.
        if (!_pending.TryRemove(new KeyValuePair<string, Entry>(sessionId, entry))) return ApprovalResult.UnknownSession;
        approval = entry.Approval;
        return ApprovalResult.Approved;
    }

    public void Revoke(string sessionId) => _pending.TryRemove(sessionId, out _);

    private void RegisterFailure(string sessionId, Entry entry)
    {
        // Example: with MaxFailedAttempts at 3, the third failure removes the entry and later
        // attempts return UnknownSession.
        if (Interlocked.Increment(ref entry.Failures) >= MaxFailedAttempts) _pending.TryRemove(new KeyValuePair<string, Entry>(sessionId, entry));
    }

    private void PruneExpired()
    {
        var now = _time.GetUtcNow();
        foreach (var item in _pending)
        {
            // ConcurrentDictionary allows removal while enumerating; this runs only under
            // _issueLock.
            if (now >= item.Value.Approval.ExpiresAt) _pending.TryRemove(item);
        }
    }
}
