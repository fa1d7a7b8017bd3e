using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace BelneTor.Server.Relay;

/// <summary>
/// The signaling-side facade that issues the pair of tickets handed to a host
/// and its viewer once the ladder has settled on relay. It is the only thing
/// that knows where the media websocket lives, so the clients never have to
/// guess at an address.
/// </summary>
public sealed class RelayCoordinator
{
    private readonly RelayTicketStore _tickets;
    private readonly RelayBroker _broker;
    private readonly RelayOptions _options;

    public RelayCoordinator(RelayTicketStore tickets, RelayBroker broker, IOptions<RelayOptions> options)
    {
        _tickets = tickets;
        _broker = broker;
        _options = options.Value;
    }

    /// <summary>
    /// Relay is refused outright when the session table is already full, so a
    /// negotiation that cannot finish does not mint tokens either.
    /// </summary>
    public bool HasCapacity => _broker.HasCapacity;

    /// <summary>
    /// Returns null without minting anything when the broker is full or no relay URL can be built.
    /// Both checks run before the store is touched, so a refused negotiation leaves no tickets
    /// behind. Null also comes back when the store is at its pending cap.
    /// </summary>
    public (RelayTicketMessage Host, RelayTicketMessage Viewer)? TryIssue(
        string sessionId, string hostDeviceId, string viewerDeviceId, HttpContext? signalingRequest)
    {
        if (!_broker.HasCapacity)
        {
            return null;
        }

        var url = ResolveUrl(signalingRequest);
        if (url is null)
        {
            return null;
        }

        var pair = _tickets.TryIssuePair(sessionId, hostDeviceId, viewerDeviceId);
        if (pair is null)
        {
            return null;
        }

        return (
            Ticket(sessionId, url, pair.HostToken, RelayRole.Host),
            Ticket(sessionId, url, pair.ViewerToken, RelayRole.Viewer));
    }

    /// <summary>
    /// Ends both halves of a readied session. The client cannot be trusted to
    /// say "done": a crashed host never sends a goodbye, so teardown has to
    /// start from the signaling connection that noticed it and cascade here.
    /// </summary>
    public void EndSession(string sessionId)
    {
        // Tickets are revoked before the broker ends the session, so an unredeemed ticket cannot
        // reserve a leg in between.
        _tickets.RevokeSession(sessionId);
        _broker.EndSession(sessionId);
    }

    private RelayTicketMessage Ticket(string sessionId, string url, byte[] token, RelayRole role)
        => new()
        {
            SessionId = sessionId,
            Url = url,
            Token = token,
            ExpiresInSeconds = _options.TokenLifetimeSeconds,
            Role = role,
        };

    /// <summary>
    /// An explicit <c>PublicUrl</c> wins because the server usually cannot see
    /// how clients actually reach it. Without one, the relay URL is built from
    /// the host and path base the signaling request arrived on.
    /// </summary>
    private string? ResolveUrl(HttpContext? request)
    {
        if (!string.IsNullOrWhiteSpace(_options.PublicUrl))
        {
            return _options.PublicUrl;
        }

        // With no PublicUrl, a null request or one without a Host header gives nothing to build
        // from, so relay is refused.
        if (request?.Request.Host.HasValue != true)
        {
            return null;
        }

        var scheme = request.Request.IsHttps ? "wss" : "ws";
        return $"{scheme}://{request.Request.Host.ToUriComponent()}{request.Request.PathBase.ToUriComponent()}{RelayProtocol.Path}";
    }
}
