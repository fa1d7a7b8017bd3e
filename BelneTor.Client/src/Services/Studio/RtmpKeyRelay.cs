using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Loopback RTMP relay that keeps the real stream key out of the encoder's
/// command line. FFmpeg publishes to rtmp://127.0.0.1:port/token; the relay
/// accepts only a connect whose app equals the random token, rewrites app,
/// tcUrl and the token-valued arguments to the real target, and forwards the
/// session to the upstream RTMP or RTMPS server.
///
/// A relay is ONE connection: it accepts until one connection proves it is
/// the launched FFmpeg, then stops listening.
/// </summary>
public sealed partial class RtmpKeyRelay : IAsyncDisposable
{
    /// <summary>
    /// C0 version byte plus the 1536-byte C1 block: 1 + 1536 = 1537.
    /// </summary>
    private const int HandshakeClientBytes = 1537;
    /// <summary>
    /// Each accepted connection for which RelayAsync does not return true uses one attempt. After
    /// 8, the run ends and the listener stops.
    /// </summary>
    private const int MaxAcceptAttempts = 8;
    private const int RelaySocketBufferBytes = 128 * 1024;

    /// <summary>
    /// Deadline for reaching and authenticating with the upstream server.
    /// </summary>
    private static readonly TimeSpan UpstreamConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly RtmpPublishTarget _target;
    private readonly RemoteCertificateValidationCallback? _validateServerCertificate;
    private readonly TcpListener _listener;
    private readonly byte[] _tokenBytes;
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;
    private volatile string? _lastError;

    /// <summary>
    /// The in-flight relay's upstream writer, for the watchdog's wire-stall
    /// fact. Null between relays.
    /// </summary>
    private volatile RtmpChunkWriter? _writer;

    private RtmpKeyRelay(RtmpPublishTarget target,
        RemoteCertificateValidationCallback? validateServerCertificate)
    {
        _target = target;
        _validateServerCertificate = validateServerCertificate;
        // 16 random bytes give 32 lowercase hex characters, so the token is plain ASCII and fits
        // the URL path unescaped.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Kept as bytes for the fixed-time comparison against the connect's app.
        _tokenBytes = Encoding.ASCII.GetBytes(Token);
        // Port 0 lets the OS pick a free loopback port. Port reads the bound one once the listener
        // has started.
        _listener = new TcpListener(IPAddress.Loopback, 0);
    }

    public string Token { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string LocalUrl => $"rtmp://127.0.0.1:{Port}/{Token}";
    public string? LastError => _lastError;

    /// <summary>
    /// How long an in-flight message's upstream write has made no progress
    /// (zero when none), so the reconnect supervisor can detect a wedged
    /// upstream socket even while the encoder keeps logging.
    /// </summary>
    public TimeSpan UpstreamStalledFor => _writer?.WriteStalledFor ?? TimeSpan.Zero;

    /// <summary>
    /// rtmp_app and rtmp_playpath carry the token, so the connect and publish
    /// commands FFmpeg sends hold the token where the relay expects it and
    /// where it substitutes the real target's values.
    /// </summary>
    public IReadOnlyList<string> FfmpegOutputArgs =>
        ["-rtmp_app", Token, "-rtmp_playpath", Token, LocalUrl];

    public static RtmpKeyRelay Start(
        RtmpPublishTarget target,
        RemoteCertificateValidationCallback? validateServerCertificate = null)
    {
        var relay = new RtmpKeyRelay(target, validateServerCertificate);
        // The listener starts here, before RunAsync is queued, so LocalUrl already carries the
        // real port when Start returns. A backlog of 1 keeps at most one connection waiting.
        relay._listener.Start(1);
        relay._run = Task.Run(relay.RunAsync);
        return relay;
    }

    private async Task RunAsync()
    {
        try
        {
            // Accept until a connection PROVES it is the launched FFmpeg (token
            // check). A stranger connecting to the relay port burns a slot, so
            // allow a few before we give up.
            for (int attempt = 0; attempt < MaxAcceptAttempts && !_cts.IsCancellationRequested; attempt++)
            {
                // A true result from RelayAsync ends the loop. False moves on to the next attempt.
                var client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                if (await RelayAsync(client).ConfigureAwait(false)) return;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException
            or SocketException or ObjectDisposedException)
        {
            // disposal, not failure
        }
        finally
        {
            // This runs on success, on exhausted attempts and on cancellation alike, so the port
            // never stays open once the run ends.
            _listener.Stop();
        }
    }

    /// <summary>
    /// Connect the upstream side, verifying the server certificate. "Unreachable"
    /// and "TLS refused" are different facts and must not read the same in the
    /// activity, so TLS trouble surfaces as an exception rather than the empty
    /// pair a socket failure returns.
    /// </summary>
    private async Task<(TcpClient? Tcp, Stream? Stream)> ConnectUpstreamAsync(CancellationToken ct)
    {
        // NoDelay sends small command messages without Nagle's coalescing delay.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            // One linked source gives the TCP connect and the TLS handshake a single shared
            // 10-second budget, while still honouring disposal.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(UpstreamConnectTimeout);
            await tcp.ConnectAsync(_target.Host, _target.Port, timeout.Token).ConfigureAwait(false);
            Stream upstream = tcp.GetStream();
            if (_target.UseTls)
            {
                // Disposing the SslStream also closes the network stream under it.
                var ssl = new SslStream(upstream, leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = _target.Host,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = _validateServerCertificate,
                }, timeout.Token).ConfigureAwait(false);
                upstream = ssl;
            }

            return (tcp, upstream);
        }
        catch (Exception ex) when (ex is SocketException
            or OperationCanceledException or IOException)
        {
            tcp.Dispose();
            // A timeout cancels only the linked source, so it is still reported. Cancellation from
            // disposal is not treated as an error.
            if (!ct.IsCancellationRequested)
            {
                _lastError = $"{_target.Host}:{_target.Port} sunucusuna bağlanılamadı";
            }
            return (null, null);
        }
        catch (AuthenticationException)
        {
            // AuthenticationException is not an IOException, so it lands here and is rethrown
            // after the socket is released.
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pump raw bytes until either side signals EOF, then tear down BOTH
    /// directions so the peer pump's read unblocks and the streams and
    /// sockets are released instead of leaking.
    /// </summary>
    private static async Task PumpAsync(Stream from, Stream to, CancellationTokenSource stopBoth)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int n;
            while ((n = await from.ReadAsync(buffer, stopBoth.Token).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), stopBoth.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // connection ended — fall through to teardown
        }
        finally
        {
            // Cancelling in finally means either direction ending, normally or not, also stops the
            // other pump.
            stopBoth.Cancel();
        }
    }

    /// <summary>
    /// Rewrites one command message for the upstream server. Before
    /// authentication only a connect whose app equals the token is accepted;
    /// its app and tcUrl become the target's. Any string argument equal to the
    /// token becomes the target's play path. Returns null for a message that
    /// must not be forwarded.
    /// </summary>
    private RtmpMessage? RewriteCommand(RtmpMessage message, bool authenticated, out bool isConnect)
    {
        isConnect = false;
        // An AMF3 command carries one leading format byte before its AMF0 body.
        int skip = message.Type == RtmpChunkReader.TypeAmf3Command ? 1 : 0;
        List<object?> values;
        try
        {
            // A body that does not parse as AMF0 drops the message rather than failing the
            // session.
            values = Amf0.ReadAll(message.Payload.AsSpan(skip));
        }
        catch (InvalidDataException)
        {
            return null;
        }

        if (values.Count == 0 || values[0] is not string name) return null;

        if (!authenticated)
        {
            // A connect is laid out as name, transaction id, command object. Anything else before
            // authentication is refused.
            if (name != "connect" || values.Count < 3 || values[2] is not Amf0.Object command) return null;
            // FixedTimeEquals returns false on a length mismatch; otherwise its time does not
            // depend on where the bytes differ.
            if (command.Get("app") is not string app
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(app), _tokenBytes))
                return null;
            command.Set("app", _target.App);
            command.Set("tcUrl", _target.TcUrl);
            isConnect = true;
        }
        else if (name == "connect")
        {
            // After authentication a second connect is never forwarded, so the session cannot be
            // re-pointed at another app.
            return null;
        }

        // Index 0 is the command name. Only top-level string arguments equal to the token are
        // swapped, e.g. publish(token) goes upstream as publish(PlayPath).
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] is string value && value == Token) values[i] = _target.PlayPath;
        }

        var body = Amf0.WriteAll(values);
        // Restores the AMF3 format byte that was skipped before parsing.
        byte[] payload = skip != 0 ? [0, .. body] : body;
        return message with { Payload = payload };
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes a pending accept throw, and Stop unblocks one already in
        // progress.
        _cts.Cancel();
        _listener.Stop();
        if (_run != null)
        {
            try
            {
                // Awaited so RunAsync's finally has run before the token source it reads is
                // disposed.
                await _run.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException
                or SocketException or ObjectDisposedException)
            {
                // already torn down
            }
        }

        _cts.Dispose();
    }
}
