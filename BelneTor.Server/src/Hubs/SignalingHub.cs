using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelneTor.Core;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using BelneTor.Server.Relay;
using BelneTor.Server.Services;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Server.Hubs;

/// <summary>
/// SignalR creates a hub instance for each invocation, so per-connection state is kept in
/// Context.Items rather than in fields.
/// </summary>
public sealed class SignalingHub : Hub
{
    /// <summary>
    /// Key for the normalized transport address, written once in OnConnectedAsync and read through
    /// Observed.
    /// </summary>
    private const string ObservedAddressKey = "belnetor.observed";
    private const int MaxCredentialLength = 256;
    private const int MaxReasonLength = 200;
    private const int MaxSessionIdLength = 64;

    private const string NotReachable = "Host has not published a reachable endpoint";

    private readonly DeviceRegistry _devices;
    private readonly SessionManager _sessions;
    private readonly ILogger<SignalingHub> _logger;
    private readonly SignalingOptions _options;
    private readonly RelayCoordinator? _relay;

    public SignalingHub(
        DeviceRegistry devices,
        SessionManager sessions,
        ILogger<SignalingHub> logger,
        IOptions<SignalingOptions>? options = null,
        RelayCoordinator? relay = null)
    {
        _devices = devices;
        _sessions = sessions;
        _logger = logger;
        // With no options registered, the defaults apply, so the host timeout falls back to 120
        // seconds.
        _options = options?.Value ?? new SignalingOptions();
        // A null relay disables relaying: CanRelay returns false, and the later `_relay!` relies
        // on that check.
        _relay = relay;
    }

    /// <summary>Normalized transport address of this connection.</summary>
    private IPAddress? Observed
        => Context.Items.TryGetValue(ObservedAddressKey, out var value) ? value as IPAddress : null;

    public override Task OnConnectedAsync()
    {
        var remote = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        // Stored as null when there is no HTTP context or remote address, so Observed and every
        // validation that uses it can see null.
        Context.Items[ObservedAddressKey] = remote is null ? null : NetAddress.Normalize(remote);
        _logger.LogDebug("Client connected: {ConnectionId}", Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Looked up before Unregister so the log line can still name the device.
        var deviceId = _devices.GetDeviceId(Context.ConnectionId);
        // A connection that was taken over by a newer one leaves the device's sessions alone.
        var wasCurrent = _devices.GetOnlineByConnection(Context.ConnectionId) is not null;
        _devices.Unregister(Context.ConnectionId);

        if (deviceId is not null)
        {
            _logger.LogInformation("Device disconnected: {DeviceId}", deviceId);
        }

        // A crashed peer never says goodbye, so its sessions and relay legs end here and the
        // other peer is told.
        foreach (var session in wasCurrent && deviceId is not null ? _sessions.SessionsOf(deviceId) : [])
        {
            _sessions.EndSession(session.SessionId);
            _relay?.EndSession(session.SessionId);
            var other = session.HostDeviceId == deviceId ? session.ViewerDeviceId : session.HostDeviceId;
            if (_devices.GetConnectionId(other) is { } otherConnectionId)
            {
                await Clients.Client(otherConnectionId).SendAsync("SessionEnded", session.SessionId);
            }
        }

        await base.OnDisconnectedAsync(exception);
    }

    // ---------------------------------------------------------------- register

    public async Task<DeviceRegistrationResponse> RegisterDevice(DeviceRegistrationRequest request)
    {
        // A secret is either absent (empty) or exactly DeviceSecretSize bytes.
        if (request?.DeviceSecret is not { Length: 0 or SignalingProtocol.DeviceSecretSize })
        {
            return RegistrationFailed(RegistrationErrors.InvalidRequest);
        }

        if (request.DeviceSecret.Length == 0 && !_devices.AllowLegacyRegistration)
        {
            return RegistrationFailed(RegistrationErrors.LegacyRegistrationDisabled);
        }

        var outcome = _devices.Register(new DeviceRegistration(
            Context.ConnectionId,
            request.PreferredId,
            request.DeviceSecret.Length == 0 ? null : request.DeviceSecret,
            request.ProtocolVersion,
            Observed,
            Context.Abort));

        if (!outcome.Success)
        {
            _logger.LogWarning("Device registration rejected: {Reason}", outcome.Error);
            return RegistrationFailed(outcome.Error);
        }

        _logger.LogInformation(
            "Device registered: {DeviceId} resumed={Resumed} v{Protocol}",
            outcome.DeviceId, outcome.SupersededConnectionId is not null, request.ProtocolVersion);

        // The connection that held this id before is told why, then cut.
        if (outcome.SupersededConnectionId is { } previous)
        {
            await Clients.Client(previous).SendAsync(SignalingProtocol.SupersededEvent);
            outcome.SupersededAbort?.Invoke();
        }

        return new DeviceRegistrationResponse
        {
            Success = true,
            DeviceId = outcome.DeviceId,
            PreferredIdRejected = outcome.PreferredIdRejected,
            ObservedAddress = Observed?.ToString(),
            RelayAvailable = _relay is not null,
            ProtocolVersion = SignalingProtocol.Version,
        };
    }

    /// <summary>
    /// Legacy IP-only update. Kept for version 1 clients; new clients use
    /// <see cref="PublishEndpoints"/>.
    /// </summary>
    public Task UpdateEndpoint(string? ipAddress, int port)
    {
        var sender = _devices.GetOnlineByConnection(Context.ConnectionId);
        if (sender is null)
        {
            return Task.CompletedTask;
        }

        // Both the claimed address and the transport address are handed to validation.
        var endpoints = PeerCandidates.ValidateLegacy(ipAddress, port, sender.ObservedAddress);
        if (endpoints is null)
        {
            _logger.LogDebug("Invalid endpoint update from {DeviceId}", sender.DeviceId);
            return Task.CompletedTask;
        }

        _devices.UpdateEndpoints(Context.ConnectionId, endpoints);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Publishes the endpoints this device is reachable on, replacing any
    /// earlier announcement. Returns false when they fail validation.
    /// </summary>
    public Task<bool> PublishEndpoints(EndpointAdvertisement advertisement)
    {
        var sender = _devices.GetOnlineByConnection(Context.ConnectionId);
        if (sender is null)
        {
            return Task.FromResult(false);
        }

        var endpoints = PeerCandidates.Validate(advertisement, sender.ObservedAddress);
        if (endpoints is null)
        {
            _logger.LogDebug("Invalid endpoint advertisement from {DeviceId}", sender.DeviceId);
            return Task.FromResult(false);
        }

        _devices.UpdateEndpoints(Context.ConnectionId, endpoints);
        return Task.FromResult(true);
    }

    // ----------------------------------------------------------------- connect

    public async Task<ConnectResponseMessage> RequestConnect(ConnectRequestMessage request)
    {
        // The viewer's identity comes from the connection's registration, never from the request.
        var viewer = _devices.GetOnlineByConnection(Context.ConnectionId);
        if (viewer is null)
        {
            return Reject("Not registered");
        }

        // A null Password or Otp passes, because a lifted comparison such as null > 256 is false.
        if (request is null
            || !DeviceId.IsValid(request.TargetDeviceId)
            || request.Password?.Length > MaxCredentialLength
            || request.Otp?.Length > MaxCredentialLength)
        {
            return Reject("Invalid request");
        }

        if (request.TargetDeviceId == viewer.DeviceId)
        {
            return Reject("Cannot connect to this device itself");
        }

        var host = _devices.GetOnline(request.TargetDeviceId);
        if (host is null)
        {
            return Reject("Device is offline or does not exist");
        }

        // The slot is taken before the route check, so a request refused as unreachable still
        // counts against the limit.
        if (!_sessions.TryAcquireRequestSlot(viewer.DeviceId, host.DeviceId))
        {
            _logger.LogWarning("Connection requests rate-limited: {Source} -> {Target}",
                viewer.DeviceId, host.DeviceId);
            return Reject("Too many connection requests, try again later");
        }

        // A host with nothing to advertise can still be reachable through the
        // relay, so the candidates only decide the outcome when it cannot be used.
        if (!CanRelay(viewer, host) && PeerCandidates.Build(host, viewer, out _).Count == 0)
        {
            _logger.LogInformation("Connection request {Source} -> {Target}: no route",
                viewer.DeviceId, host.DeviceId);
            return Reject(NotReachable);
        }

        // The source is always the authenticated connection, never client data.
        request.SourceDeviceId = viewer.DeviceId;
        // Unknown permission bits are dropped before the request is forwarded to the host.
        request.RequestedPermissions &= ConnectionPermissions.All;

        // The session starts with no permissions. They are set only from the host's answer.
        var session = _sessions.TryCreateSession(host.DeviceId, viewer.DeviceId, ConnectionPermissions.None);
        if (session is null)
        {
            return Reject("Server is busy, try again later");
        }

        request.SessionId = session.SessionId;
        _logger.LogInformation(
            "Connection request: {Source} -> {Target} session={SessionId}",
            viewer.DeviceId, host.DeviceId, session.SessionId);

        // Only the host may approve; the timeout bounds how long it may take.
        ConnectResponseMessage? response;
        // Linked to the viewer's connection, so if the viewer disconnects the wait for the host is
        // cancelled too.
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(Context.ConnectionAborted))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(_options.HostResponseTimeoutSeconds));
            try
            {
                response = await Clients.Client(host.ConnectionId)
                    .InvokeAsync<ConnectResponseMessage?>("ConnectionRequested", request, deadline.Token);
            }
            catch (Exception ex)
            {
                // The session is released on every failure. Only the viewer's own abort is
                // rethrown, since no one is left to receive a reply.
                _sessions.EndSession(session.SessionId);
                if (Context.ConnectionAborted.IsCancellationRequested)
                {
                    throw;
                }

                _logger.LogInformation("Host {Target} did not answer session {SessionId}: {Error}",
                    host.DeviceId, session.SessionId, ex.GetType().Name);
                return Reject("Host did not respond");
            }
        }

        if (response is null)
        {
            _sessions.EndSession(session.SessionId);
            return Reject("Host did not respond");
        }

        if (!response.Accepted)
        {
            _sessions.EndSession(session.SessionId);
            _logger.LogInformation("Connection rejected by {Target}", host.DeviceId);
            // A refusal carries no key, pin or session id back to the viewer.
            response.SessionKey = null;
            response.CertificateSha256 = null;
            response.SessionId = string.Empty;
            response.Reason = SanitizeReason(response.Reason);
            return response;
        }

        // The key and the certificate pin go to the viewer only through the
        // route message, never in the response itself.
        var sessionKey = response.SessionKey;
        var certificatePin = response.CertificateSha256;
        response.SessionKey = null;
        response.CertificateSha256 = null;
        response.Reason = SanitizeReason(response.Reason);

        // Both values are stripped from the response before this check, so a refusal here leaks
        // neither. The key and the SHA-256 pin must each be exactly 32 bytes.
        if (sessionKey is null || sessionKey.Length != 32)
        {
            _sessions.EndSession(session.SessionId);
            _logger.LogWarning("Host {Target} accepted without a valid session key", host.DeviceId);
            return Reject("Host did not provide a session key");
        }

        if (certificatePin is null || certificatePin.Length != SHA256.HashSizeInBytes)
        {
            _sessions.EndSession(session.SessionId);
            _logger.LogWarning("Host {Target} accepted without a valid certificate pin", host.DeviceId);
            return Reject("Host did not provide a certificate fingerprint");
        }

        // The host is not trusted to widen the permissions it was asked for.
        session.GrantedPermissions = response.GrantedPermissions & request.RequestedPermissions;
        // The masked value is echoed so the viewer sees what was actually granted.
        response.GrantedPermissions = session.GrantedPermissions;
        response.SessionId = session.SessionId;

        // Re-resolve: the host may have re-announced while the request was
        // being decided.
        host = _devices.GetOnline(host.DeviceId) ?? host;
        var candidates = PeerCandidates.Build(host, viewer, out var sameNetwork);

        // The viewer's version picks the message shape. Relaying also needs the host at version 2,
        // which CanRelay checks.
        if (viewer.ProtocolVersion >= 2)
        {
            // Tickets are minted only after every rejection check above. The
            // host is told first, so a relayed connection is already waiting
            // when the viewer's answer arrives.
            var tickets = CanRelay(viewer, host)
                ? _relay!.TryIssue(session.SessionId, host.DeviceId, viewer.DeviceId, Context.GetHttpContext())
                : null;

            if (candidates.Count == 0 && tickets is null)
            {
                // The key will not be sent, so it is wiped in place first.
                CryptographicOperations.ZeroMemory(sessionKey);
                await AbandonApprovedSessionAsync(session, host);
                return Reject(NotReachable);
            }

            if (tickets is { } issued)
            {
                await Clients.Client(host.ConnectionId)
                    .SendAsync(SignalingProtocol.RelayTicketEvent, issued.Host, Context.ConnectionAborted);
            }

            await Clients.Caller.SendAsync(SignalingProtocol.PeerRouteEvent, new PeerRouteMessage
            {
                SessionId = session.SessionId,
                SessionKey = sessionKey,
                CertificateSha256 = certificatePin,
                Candidates = candidates,
                Relay = tickets?.Viewer,
                SameNetwork = sameNetwork,
            }, Context.ConnectionAborted);
        }
        else
        {
            // A version 1 viewer gets no relay, so it needs at least one direct candidate.
            if (candidates.Count == 0)
            {
                CryptographicOperations.ZeroMemory(sessionKey);
                await AbandonApprovedSessionAsync(session, host);
                return Reject(NotReachable);
            }

            // A version 1 client only understands this shape and its single
            // address, so it is sent only to clients that cannot parse PeerRoute.
            await Clients.Caller.SendAsync("PeerInfo", new PeerInfoMessage
            {
                SessionId = session.SessionId,
                PeerAddress = candidates[0].Address,
                PeerPort = candidates[0].Port,
                SessionKey = sessionKey,
                CertificateSha256 = certificatePin,
            }, Context.ConnectionAborted);
        }

        // Activation happens only after the route was delivered. Every earlier exit ends the
        // session instead.
        _sessions.ActivateSession(session.SessionId);
        _logger.LogInformation("Session started: {SessionId} ({Candidates} direct candidates)",
            session.SessionId, candidates.Count);

        return response;
    }

    public async Task EndSession(string sessionId)
    {
        // Cheap guards before any lookup: this method is reachable by any
        // connected device.
        if (string.IsNullOrEmpty(sessionId) || sessionId.Length > MaxSessionIdLength)
        {
            return;
        }

        var session = _sessions.GetSession(sessionId);
        var senderDeviceId = _devices.GetDeviceId(Context.ConnectionId);

        // Only a participant may end a session, otherwise any connection could
        // tear down unrelated sessions by guessing their identifiers.
        if (session is null || !_sessions.IsParticipant(session, senderDeviceId))
        {
            return;
        }

        // Ended here before the other peer is told, so the session is already gone when
        // SessionEnded arrives.
        _sessions.EndSession(sessionId);

        // Relayed pairs must be torn down explicitly as well.
        _relay?.EndSession(sessionId);

        var otherDeviceId = session.HostDeviceId == senderDeviceId
            ? session.ViewerDeviceId
            : session.HostDeviceId;

        // If the other peer is offline, it is not notified.
        var otherConnectionId = _devices.GetConnectionId(otherDeviceId);
        if (otherConnectionId is not null)
        {
            await Clients.Client(otherConnectionId)
                .SendAsync("SessionEnded", sessionId, Context.ConnectionAborted);
        }

        _logger.LogInformation("Session ended: {SessionId}", sessionId);
    }

    public Task Heartbeat()
    {
        _devices.Touch(Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Capacity is read at call time, so two calls during one request can disagree.
    /// </summary>
    private bool CanRelay(OnlineDevice viewer, OnlineDevice host)
        => _relay is not null
           && viewer.ProtocolVersion >= 2
           && host.ProtocolVersion >= 2
           && _relay.HasCapacity;

    /// <summary>
    /// Releases a session the host approved but that could not be delivered on
    /// either path, and tells the host so it does not keep waiting.
    /// </summary>
    private async Task AbandonApprovedSessionAsync(BelneTor.Core.Models.SessionInfo session, OnlineDevice host)
    {
        _sessions.EndSession(session.SessionId);
        _relay?.EndSession(session.SessionId);

        _logger.LogInformation("Session {SessionId} abandoned: host {Target} not reachable",
            session.SessionId, host.DeviceId);

        // The host approved and may be waiting for the viewer, so it is told the session is gone.
        await Clients.Client(host.ConnectionId)
            .SendAsync("SessionEnded", session.SessionId, Context.ConnectionAborted);
    }

    /// <summary>
    /// The reason is shown to the other peer, so control, format, surrogate,
    /// private-use and unassigned characters and unbounded length are
    /// stripped here.
    /// </summary>
    private static string? SanitizeReason(string? reason)
    {
        // Null stays null and empty stays empty.
        if (string.IsNullOrEmpty(reason))
        {
            return reason;
        }

        var sanitized = new StringBuilder(Math.Min(reason.Length, MaxReasonLength));

        foreach (var c in reason)
        {
            // The 200-character cap counts kept characters. A long input with many stripped
            // characters can still yield a full 200.
            if (sanitized.Length == MaxReasonLength)
            {
                break;
            }

            // Surrogates are dropped, so any character outside the Basic Multilingual Plane, such
            // as an emoji, disappears entirely.
            var category = char.GetUnicodeCategory(c);
            if (!char.IsControl(c)
                && category != UnicodeCategory.Format
                && category != UnicodeCategory.Surrogate
                && category != UnicodeCategory.PrivateUse
                && category != UnicodeCategory.OtherNotAssigned)
            {
                sanitized.Append(c);
            }
        }

        return sanitized.ToString();
    }

    /// <summary>
    /// Rejections are returned as normal results, never thrown, and leave SessionId and the key
    /// fields unset.
    /// </summary>
    private static ConnectResponseMessage Reject(string reason) => new()
    {
        Accepted = false,
        Reason = reason,
    };

    private static DeviceRegistrationResponse RegistrationFailed(string? error) => new()
    {
        Success = false,
        Error = error,
    };
}
