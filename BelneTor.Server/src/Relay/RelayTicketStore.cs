using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace BelneTor.Server.Relay;

/// <summary>
/// A short-lived bearer credential for one leg of a relayed session. One
/// ticket is issued per half of the session.
/// </summary>
public sealed record RelayTicket(string SessionId, RelayRole Role, string DeviceId, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

/// <summary>A matched host/viewer ticket pair for one session.</summary>
public sealed record RelayTicketPair(byte[] HostToken, byte[] ViewerToken, DateTimeOffset ExpiresAt);

/// <summary>
/// One-shot credentials binding a websocket connection to a single relayed
/// session. The raw token is only ever held by the two participating devices;
/// the server stores nothing but its hash.
/// </summary>
public sealed class RelayTicketStore(IOptions<RelayOptions> options, TimeProvider time)
{
    private readonly RelayOptions _options = options.Value;
    private readonly ConcurrentDictionary<string, RelayTicket> _tickets = new(StringComparer.Ordinal);
    private readonly object _issueLock = new();

    public int Count => _tickets.Count;

    /// <summary>How long a ticket stays redeemable.</summary>
    public TimeSpan Lifetime => TimeSpan.FromSeconds(_options.TokenLifetimeSeconds);

    /// <summary>
    /// Issues a matched host/viewer pair for one session in a single lock, so
    /// the capacity check is against a count that cannot move between the two
    /// mints. Returns <c>null</c> when accepting them would exceed
    /// <see cref="RelayOptions.MaxPendingTickets"/>; expired tickets are swept
    /// first so a slow relay does not wedge the issuer.
    /// </summary>
    public RelayTicketPair? TryIssuePair(string sessionId, string hostDeviceId, string viewerDeviceId)
    {
        var now = time.GetUtcNow();
        var expiresAt = now + Lifetime;
        // Minted outside the lock so the RNG does not serialize issuers. The tokens are wiped if
        // the pair is refused.
        var hostToken = RandomNumberGenerator.GetBytes(RelayProtocol.TokenSize);
        var viewerToken = RandomNumberGenerator.GetBytes(RelayProtocol.TokenSize);

        lock (_issueLock)
        {
            // Adds 2 because both tickets go in together. With a cap of 100 and 99 pending, the
            // pair is refused even after pruning if nothing has expired. Prune only runs when near
            // the cap.
            if (_tickets.Count + 2 > _options.MaxPendingTickets)
            {
                Prune();
                if (_tickets.Count + 2 > _options.MaxPendingTickets)
                {
                    CryptographicOperations.ZeroMemory(hostToken);
                    CryptographicOperations.ZeroMemory(viewerToken);
                    return null;
                }
            }

            // Keyed by the SHA-256 hex of the token, so only the returned arrays hold the raw
            // bytes.
            _tickets[KeyOf(hostToken)] = new RelayTicket(sessionId, RelayRole.Host, hostDeviceId, now, expiresAt);
            _tickets[KeyOf(viewerToken)] = new RelayTicket(sessionId, RelayRole.Viewer, viewerDeviceId, now, expiresAt);
        }

        return new RelayTicketPair(hostToken, viewerToken, expiresAt);
    }

    /// <summary>
    /// Redeems a raw token, consuming it, so each ticket admits exactly one
    /// connection.
    /// </summary>
    public RelayTicket? TryRedeem(ReadOnlySpan<byte> token)
    {
        if (token.Length != RelayProtocol.TokenSize)
        {
            return null;
        }

        // Removal comes before the expiry check, so an expired token is still consumed. Of two
        // concurrent redeems of one token, only one gets the ticket.
        if (!_tickets.TryRemove(KeyOf(token), out var ticket))
        {
            return null;
        }

        // Expiry is enforced again here because the sweeper may not have run
        // since the ticket lapsed.
        return time.GetUtcNow() >= ticket.ExpiresAt ? null : ticket;
    }

    /// <summary>
    /// Drops every outstanding ticket for a session. Leaving unredeemed
    /// credentials behind would let one of them claim a leg at any later point.
    /// </summary>
    public void RevokeSession(string sessionId)
    {
        // Enumerating while removing is allowed on ConcurrentDictionary. The pair overload of
        // TryRemove removes only if key and value still match, so a ticket rewritten under the
        // same key survives.
        foreach (var entry in _tickets)
        {
            if (entry.Value.SessionId == sessionId)
            {
                _tickets.TryRemove(entry);
            }
        }
    }

    /// <summary>Removes expired tickets; returns the count swept.</summary>
    public int Prune()
    {
        var now = time.GetUtcNow();
        var removed = 0;
        foreach (var entry in _tickets)
        {
            // An entry is expired from its exact ExpiresAt onward, matching TryRedeem.
            if (now >= entry.Value.ExpiresAt && _tickets.TryRemove(entry))
            {
                removed++;
            }
        }
        return removed;
    }

    private static string KeyOf(ReadOnlySpan<byte> token)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(token, hash);
        // 32 hash bytes become a 64-character uppercase hex key.
        return Convert.ToHexString(hash);
    }
}
