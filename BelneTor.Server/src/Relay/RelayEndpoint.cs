using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using BelneTor.Server.Services;
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace BelneTor.Server.Relay;

/// <summary>
/// The media websocket for relayed sessions. Each leg authenticates with the
/// one-time token the signaling channel issued it rather than a JWT: the
/// access tokens last tens of minutes, which is far longer than a leg ever
/// lives, and a peer that never redeems its ticket must be bounceable without
/// waiting for that ticket to age out.
/// </summary>
public sealed partial class RelayEndpoint
{
    private readonly RelayTicketStore _tickets;
    private readonly RelayBroker _broker;
    private readonly KeyedRateLimiter _badTokens;
    private readonly ILogger _audit;

    /// <summary>
    /// Regular WebSocket ping/pong keep-alive. Relay sessions carry nothing
    /// but continuous frame traffic, so unlike the signaling link there is no
    /// expectation that something naturally flows every minute; this exists
    /// purely to defeat idle timeouts in NATs and reverse proxies in front of
    /// the server, which would otherwise close a quiet-but-healthy relay.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);

    public RelayEndpoint(RelayTicketStore tickets, RelayBroker broker, IOptions<RelayOptions> options, TimeProvider time, ILoggerFactory loggers)
    {
        _tickets = tickets;
        _broker = broker;
        var settings = options.Value;
        // Failed redemptions are counted per peer partition key, with the limit and window taken
        // from RelayOptions.
        _badTokens = new KeyedRateLimiter(settings.BadTokenLimit, TimeSpan.FromSeconds(settings.BadTokenWindowSeconds), 50_000, time);
        _audit = loggers.CreateLogger("BelneTor.Audit");
    }

    /// <summary>
    /// Drops stale entries from the bad-token rate limiter.
    /// </summary>
    public void Prune() => _badTokens.Prune();

    public async Task InvokeAsync(HttpContext context)
    {
        // Requests without the relay subprotocol get 400 before any token is read, so they never
        // count against the bad-token limiter.
        if (!context.WebSockets.IsWebSocketRequest
            || !context.WebSockets.WebSocketRequestedProtocols.Contains(RelayProtocol.SubProtocol, StringComparer.Ordinal))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var remote = context.Connection.RemoteIpAddress;
        var peer = NetAddress.PartitionKey(remote);

        // A limited peer is turned away before its header is read. Its guesses therefore cannot
        // consume tickets or reach the store.
        if (_badTokens.RetryAfter(peer) is { } wait)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            // Rounded up so a client that waits the stated time is not refused again. For example,
            // 2.1 s becomes "3".
            context.Response.Headers.RetryAfter = Math.Ceiling(wait.TotalSeconds).ToString("0");
            return;
        }

        var ticket = Redeem(context.Request.Headers.Authorization);
        if (ticket is null)
        {
            // Only failures are charged, and 401 goes out whatever TryAcquire reports. The warning
            // fires when this failure leaves the peer limited.
            _badTokens.TryAcquire(peer);
            if (_badTokens.IsLimited(peer))
            {
                _audit.LogWarning("relay.bad_token_limit ip={Ip}", NetAddress.Mask(remote));
            }

            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = RelayProtocol.AuthorizationScheme;
            return;
        }

        // The ticket is already consumed by Redeem. A refused reservation leaves it spent, so this
        // leg cannot retry with the same token.
        var slot = _broker.TryReserve(ticket, remote, out var refused);
        if (slot is null)
        {
            // 503 for the global cap reads as "try again later" to the client,
            // which is what it is; the rest are proper conflicts.
            _audit.LogWarning("relay.refused session={SessionId} role={Role} reason={Reason} ip={Ip}",
                ticket.SessionId, ticket.Role, refused, NetAddress.Mask(remote));
            context.Response.StatusCode = refused == RelayReserveError.Full
                ? StatusCodes.Status503ServiceUnavailable
                : StatusCodes.Status409Conflict;
            return;
        }

        WebSocket socket;
        try
        {
            // From here the reserved slot must be given back on every failure path, or it keeps
            // holding its place in the broker.
            socket = await context.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext
            {
                SubProtocol = RelayProtocol.SubProtocol,
                KeepAliveInterval = KeepAliveInterval,
                DangerousEnableCompression = false,
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidOperationException or WebSocketException)
        {
            _broker.Release(slot);
            return;
        }

        using (socket)
        {
            await _broker.RunAsync(slot, socket).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the token into a stack buffer and wipes it whether or not the
    /// redemption succeeds, so a rejected or replayed credential does not
    /// linger in a managed byte[] until the GC gets around to noticing it.
    /// </summary>
    private RelayTicket? Redeem(StringValues authorization)
    {
        // Sized to the 32-byte tokens RelayTicketStore mints. TryRedeem rejects any other length.
        Span<byte> raw = stackalloc byte[RelayProtocol.TokenSize];
        try
        {
            return TryReadToken(authorization, raw) ? _tickets.TryRedeem(raw) : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }
}
