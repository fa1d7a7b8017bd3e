using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MessagePack;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;

namespace BelneTor.Network;

public enum PeerRejectReason
{
    InvalidHandshake,
    RateLimited,
    TooManyConcurrent,
    HandshakeTimedOut,
    TokenExpired,
    NoSessionToken,
    UnknownSession,
    TokenUsedByAnother,
    WrongTokenKind
}

public sealed record PeerRejection(PeerRejectReason Reason, string RemoteAddress);

/// <summary>A peer that proved a locally approved, one-shot session.</summary>
public sealed record AdmittedPeer(StreamConnection Connection, PendingApproval Approval, SessionJoinMessage Join);

/// <summary>
/// The host's door: every incoming link (direct or over the relay) must finish TLS and present, as
/// its first frame, a SessionJoin whose key consumes a pending approval. Anything else is closed.
/// </summary>
public sealed class PeerAdmissionGate
{
    public const int MaxConcurrentHandshakes = 16;
    /// <summary>A join carries ids, a name and a 32-byte key; anything bigger is not a join.</summary>
    public const int MaxJoinBytes = 1024;
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    private static readonly MessagePackSerializerOptions MsgPackOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    private readonly PeerListener _listener;
    private readonly PendingSessionApprovals _approvals;
    /// <summary>Failed handshakes counted per remote address.</summary>
    private readonly ConnectionRateLimiter _failures;
    private int _handshakes;
    /// <summary>Relayed peers were already let in by the relay's token; their failures are not counted per address.</summary>
    private const string RelayAddress = "aktarıcı";

    public PeerAdmissionGate(PeerListener listener, PendingSessionApprovals approvals,
        ConnectionRateLimiter? failures = null)
    {
        _listener = listener;
        _approvals = approvals;
        _failures = failures ?? new ConnectionRateLimiter(maxAttempts: 10, windowSeconds: 300);
    }

    public event Action<PeerRejection>? Rejected;

    /// <summary>Accepts direct links until the listener is disposed.</summary>
    public async Task RunAsync(Func<AdmittedPeer, Task> onAdmitted)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptSocketAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                return;
            }
            socket.NoDelay = true;
            var address = (socket.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
            _ = Task.Run(async () =>
            {
                var admitted = await AdmitAsync(new NetworkStream(socket, ownsSocket: true), address, null, false)
                    .ConfigureAwait(false);
                if (admitted is not null)
                    await onAdmitted(admitted).ConfigureAwait(false);
            });
        }
    }

    /// <summary>
    /// Admits a peer arriving over the relay for the given session; null (and the stream disposed)
    /// when it is refused.
    /// </summary>
    public Task<AdmittedPeer?> AdmitRelayedAsync(Stream relayStream, string sessionId) =>
        AdmitAsync(relayStream, RelayAddress, sessionId, true);

    private async Task<AdmittedPeer?> AdmitAsync(Stream stream, string address, string? relaySessionId, bool relayed)
    {
        if (_failures.IsBlocked(address))
            return await RefuseAsync(stream, null, PeerRejectReason.RateLimited, address, false).ConfigureAwait(false);
        if (Interlocked.Increment(ref _handshakes) > MaxConcurrentHandshakes)
        {
            Interlocked.Decrement(ref _handshakes);
            return await RefuseAsync(stream, null, PeerRejectReason.TooManyConcurrent, address, false).ConfigureAwait(false);
        }

        StreamConnection? connection = null;
        try
        {
            using var timeout = new CancellationTokenSource(HandshakeTimeout);
            SessionJoinMessage join;
            try
            {
                connection = await _listener.AuthenticateAsync(stream, relayed, timeout.Token).ConfigureAwait(false);
                var first = await connection.ReceiveAsync(
                    type => type == MessageType.SessionJoin ? MaxJoinBytes : 0, timeout.Token).ConfigureAwait(false);
                if (first is not { Type: MessageType.SessionJoin } frame || frame.Payload.Length == 0)
                    return await RefuseAsync(stream, connection, PeerRejectReason.InvalidHandshake, address).ConfigureAwait(false);
                join = MessagePackSerializer.Deserialize<SessionJoinMessage>(frame.Payload, MsgPackOptions);
            }
            catch (OperationCanceledException)
            {
                return await RefuseAsync(stream, connection, PeerRejectReason.HandshakeTimedOut, address).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return await RefuseAsync(stream, connection, PeerRejectReason.InvalidHandshake, address).ConfigureAwait(false);
            }

            // A relayed peer must join the session its ticket was issued for.
            if (relaySessionId is not null && !string.Equals(join.SessionId, relaySessionId, StringComparison.Ordinal))
            {
                if (join.SessionKey is not null) CryptographicOperations.ZeroMemory(join.SessionKey);
                return await RefuseAsync(stream, connection, PeerRejectReason.WrongTokenKind, address).ConfigureAwait(false);
            }

            var result = _approvals.TryConsume(join.SessionId, join.DeviceId, join.SessionKey, out var approval);
            // The key is a one-shot secret: it is never kept past the check.
            if (join.SessionKey is not null) CryptographicOperations.ZeroMemory(join.SessionKey);
            join.SessionKey = null;
            if (result != ApprovalResult.Approved || approval is null)
            {
                var reason = result switch
                {
                    ApprovalResult.MissingKey => PeerRejectReason.NoSessionToken,
                    ApprovalResult.UnknownSession => PeerRejectReason.UnknownSession,
                    ApprovalResult.Expired => PeerRejectReason.TokenExpired,
                    ApprovalResult.DeviceMismatch => PeerRejectReason.TokenUsedByAnother,
                    _ => PeerRejectReason.WrongTokenKind
                };
                return await RefuseAsync(stream, connection, reason, address).ConfigureAwait(false);
            }
            return new AdmittedPeer(connection, approval, join);
        }
        finally
        {
            Interlocked.Decrement(ref _handshakes);
        }
    }

    private async Task<AdmittedPeer?> RefuseAsync(Stream stream, StreamConnection? connection,
        PeerRejectReason reason, string address, bool countFailure = true)
    {
        if (countFailure && address != RelayAddress) _failures.RecordFailedAttempt(address);
        try
        {
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
            else await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        Rejected?.Invoke(new PeerRejection(reason, address));
        return null;
    }
}
