using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Authentication;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Client.Services;

/// <summary>The encrypted stream to the host plus a short human-readable label for the route that won.</summary>
public sealed record PeerConnection(StreamConnection Connection, string Route);

/// <summary>No direct candidate answered and there is no relay ticket to fall back to.</summary>
public sealed class PeerUnreachableException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Connects the viewer to a host using the route from the signaling server: every direct candidate in server
/// order first (bounded by CandidateTimeout each), then the relay ticket. Transport only.
/// </summary>
public sealed class PeerConnector(
    Func<string, int, byte[], CancellationToken, Task<StreamConnection>>? dialDirect = null,
    Func<RelayTicketMessage, TimeSpan, CancellationToken, Task<Stream>>? openRelay = null)
{
    /// <summary>
    /// Caps the time spent on direct candidates at 8 × 2.5 s = 20 s before the relay is tried.
    /// </summary>
    private const int MaxCandidates = 8;

    /// <summary>
    /// Per candidate, connect + auth. LAN refuses fast; a NAT that silently drops SYNs would otherwise stall
    /// the whole fallback for the OS connect timeout before the relay attempt even starts.
    /// </summary>
    public static readonly TimeSpan CandidateTimeout = TimeSpan.FromMilliseconds(2500);

    public static readonly TimeSpan RelayHandshakeTimeout = TimeSpan.FromSeconds(15);
    private readonly Func<string, int, byte[], CancellationToken, Task<StreamConnection>> _dialDirect =
        dialDirect ?? ((host, port, pin, ct) => PeerListener.ConnectAsync(host, port, pin, ct));
    private readonly Func<RelayTicketMessage, TimeSpan, CancellationToken, Task<Stream>> _openRelay =
        openRelay ?? (async (ticket, deadline, ct) => await RelayClient.ConnectAsync(ticket, deadline, ct).ConfigureAwait(false));

    /// <summary>One line per dial attempt and its outcome.</summary>
    public event Action<string>? Diagnostic;

    /// <summary>
    /// A direct candidate answered with a foreign certificate; raised with "address:port".
    /// </summary>
    public event Action<string>? CandidatePinMismatch;

    /// <summary>
    /// Tries at most MaxCandidates direct candidates in the order the server ranked them, skipping any with an
    /// invalid port or address. A certificate-pin mismatch means a different host is listening at that address —
    /// it is reported and skipped. Any other failure moves to the next candidate; the relay is the last resort
    /// and its handshake failure does escape.
    /// </summary>
    public async Task<PeerConnection> ConnectAsync(
        PeerRouteMessage route, Stopwatch routeAge, CancellationToken ct = default)
    {
        var pin = route.CertificateSha256;
        // The 32-byte SHA-256 pin is required before any dial, so neither route proceeds without
        // it.
        if (pin is null || pin.Length != 32)
            throw new AuthenticationException("The host certificate pin is missing or malformed.");

        // Take runs before the filter, so skipped candidates still count toward the eight.
        foreach (var candidate in route.Candidates.Take(MaxCandidates))
        {
            if (candidate.Port is < 1 or > 65535 || !IPAddress.TryParse(candidate.Address, out _))
                continue;

            var label = $"{(candidate.Kind == PeerCandidateKind.Lan ? "yerel ağ" : "internet")} {candidate.Address}:{candidate.Port}";
            // Linked per candidate so the caller can still abort, and disposed at the end of each
            // iteration.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CandidateTimeout);
            try
            {
                var direct = await _dialDirect(candidate.Address, candidate.Port, pin, timeout.Token).ConfigureAwait(false);
                return new PeerConnection(direct, $"doğrudan ({label})");
            }
            catch (PeerCertificateMismatchException)
            {
                CandidatePinMismatch?.Invoke($"{candidate.Address}:{candidate.Port}");
                Diagnostic?.Invoke($"Bağlantı: {label} başka bir cihaz çıktı (sertifika uyuşmadı), atlandı");
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                Diagnostic?.Invoke($"Bağlantı: {label} ulaşılamadı");
            }
        }

        if (route.Relay is not { } ticket)
            throw new PeerUnreachableException(
                route.Candidates.Count == 0
                    ? "Karşı tarafa ulaşılacak adres yok ve aktarıcı kullanılamıyor"
                    : "Karşı tarafa doğrudan ulaşılamadı ve aktarıcı kullanılamıyor");

        // Example: a 30 s ticket fetched 10 s ago leaves 20 s plus PairingGrace. The clamp keeps a
        // zero, negative or huge server value inside 1..600 s.
        var deadline = TimeSpan.FromSeconds(Math.Clamp(ticket.ExpiresInSeconds, 1, 600))
                       + RelayClient.PairingGrace
                       - routeAge.Elapsed;
        if (deadline <= TimeSpan.Zero)
            throw new PeerUnreachableException("Aktarıcı biletinin süresi doldu");

        Diagnostic?.Invoke("Bağlantı: doğrudan ulaşılamadı, aktarıcı deneniyor");
        Stream relayStream;
        try
        {
            relayStream = await _openRelay(ticket, deadline, ct).ConfigureAwait(false);
        }
        catch (RelayException ex)
        {
            // Only RelayException is wrapped; cancellation and other exceptions pass through
            // unchanged.
            throw new PeerUnreachableException(ex.Message, ex);
        }

        // The relay deadline covered only opening the relay stream; the pinned handshake over it
        // gets its own 15 s bound, and its failure reaches the caller.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handshake.CancelAfter(RelayHandshakeTimeout);
        var opened = await PeerListener.ConnectOverAsync(relayStream, pin, handshake.Token).ConfigureAwait(false);
        return new PeerConnection(opened, "aktarıcı");
    }
}
