using System.IO;
using System.Net.WebSockets;
using System.Text;
using BelneTor.Core.Protocol;

namespace BelneTor.Network;

/// <summary>The relay leg failed; the message is shown to the user.</summary>
public sealed class RelayException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Opens one seat of a relayed session: the ticket's WebSocket with the relay subprotocol and the
/// ticket's token, then waits for the relay to pair both seats before any byte is sent.
/// </summary>
public static class RelayClient
{
    /// <summary>Equals the relay's own grace after a ticket expires (RelayBroker.PairingGrace).</summary>
    public static readonly TimeSpan PairingGrace = TimeSpan.FromSeconds(2);

    /// <summary>Largest message the relay forwards (RelayOptions.MaxMessageBytes default).</summary>
    public const int MaxMessageBytes = 64 * 1024;

    public static async Task<RelayStream> ConnectAsync(RelayTicketMessage ticket, TimeSpan deadline, CancellationToken ct)
    {
        // The ticket is checked before any network traffic, so a malformed one never reaches the
        // relay.
        if (!Guid.TryParse(ticket.SessionId, out _)
            || !Uri.TryCreate(ticket.Url, UriKind.Absolute, out var url) || url.Scheme is not ("ws" or "wss")
            || ticket.Token is not { Length: RelayProtocol.TokenSize }
            || ticket.Role is not (RelayRole.Host or RelayRole.Viewer))
            throw new RelayException("Aktarıcı bileti geçersiz");

        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(RelayProtocol.SubProtocol);
        socket.Options.SetRequestHeader("Authorization",
            $"{RelayProtocol.AuthorizationScheme} {Convert.ToBase64String(ticket.Token)}");
        // Without this, HttpStatusCode and the response headers are not available to StatusText
        // after a refused upgrade.
        socket.Options.CollectHttpResponseDetails = true;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers both the connect and the wait for the other seat to be paired.
        timeout.CancelAfter(deadline);
        try
        {
            await socket.ConnectAsync(url, timeout.Token).ConfigureAwait(false);
            // The relay speaks first, once, with "paired"; anything sent before it ends the relay.
            var buffer = new byte[64];
            var result = await socket.ReceiveAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new RelayException(CloseText(socket.CloseStatus));
            if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage
                || Encoding.UTF8.GetString(buffer, 0, result.Count) != RelayProtocol.PairedMessage)
                throw new RelayException("Aktarıcı beklenmeyen bir yanıt verdi");
            return new RelayStream(socket);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            throw new RelayException("Karşı taraf aktarıcıya zamanında gelmedi");
        }
        catch (WebSocketException ex)
        {
            // Read before disposal, while the status code and close status are still available.
            var text = StatusText(socket);
            socket.Dispose();
            throw new RelayException(text, ex);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// For 429 the Retry-After value is appended, for example " (30 sn)".
    /// </summary>
    private static string StatusText(ClientWebSocket socket) => (int)socket.HttpStatusCode switch
    {
        401 => "Aktarıcı bileti geçersiz ya da kullanılmış",
        409 => "Aktarıcı bileti bu oturumda zaten kullanılıyor",
        429 => "Aktarıcı çok fazla hatalı deneme yüzünden geçici olarak engelledi" +
               (socket.HttpResponseHeaders?.TryGetValue("Retry-After", out var after) == true
                   ? $" ({string.Join("", after)} sn)" : ""),
        503 => "Aktarıcı dolu; daha sonra tekrar deneyin",
        _ => socket.CloseStatus is { } status ? CloseText(status) : "Aktarıcıya bağlanılamadı"
    };

    /// <summary>
    /// The nullable cast lets a missing close status fall through to the generic text.
    /// </summary>
    internal static string CloseText(WebSocketCloseStatus? status) => (int?)status switch
    {
        RelayProtocol.ClosePeerTimeout => "Karşı taraf aktarıcıya zamanında gelmedi",
        RelayProtocol.CloseIdleTimeout => "Aktarıcı bağlantısı boşta kaldığı için kapandı",
        RelayProtocol.CloseSessionEnded => "Oturum sona erdi",
        RelayProtocol.CloseRelayFull => "Aktarıcı dolu; daha sonra tekrar deneyin",
        _ => "Aktarıcı bağlantıyı kapattı"
    };
}

/// <summary>
/// A paired relay seat as a byte stream: reads take binary messages, writes go out as binary
/// messages no larger than the relay forwards. A close from the relay reads as end of stream.
/// </summary>
public sealed class RelayStream : Stream
{
    private readonly ClientWebSocket _socket;
    private int _disposed;
    private volatile bool _closeReceived;

    internal RelayStream(ClientWebSocket socket) => _socket = socket;

    /// <summary>Why the relay closed this seat, once it has.</summary>
    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // Empty binary messages are skipped, because returning 0 for a non-empty buffer would
        // signal end of stream.
        while (!_closeReceived)
        {
            ValueWebSocketReceiveResult result;
            try
            {
                // A message larger than the buffer comes back in parts over successive reads;
                // message boundaries are not kept.
                result = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            }
            catch (WebSocketException ex)
            {
                throw new IOException("Aktarıcı bağlantısı koptu", ex);
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Once set, every later read returns 0 without touching the socket.
                _closeReceived = true;
                break;
            }
            if (result.MessageType == WebSocketMessageType.Text)
                throw new IOException("Aktarıcıdan beklenmeyen metin mesajı");
            // A zero-length buffer returns 0 at once, as the Stream contract allows.
            if (result.Count > 0 || buffer.Length == 0)
                return result.Count;
        }
        return 0;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        // Writing after the relay closed fails with the reason for the close.
        if (_closeReceived) throw new IOException(RelayClient.CloseText(_socket.CloseStatus));
        try
        {
            // Binary only: a text frame ends the relay, and a larger message is refused.
            for (var offset = 0; offset < buffer.Length; offset += RelayClient.MaxMessageBytes)
            {
                // Each chunk goes out as a complete message: for example a 150 KiB write becomes
                // messages of 64, 64 and 22 KiB, and an empty write sends nothing.
                var part = buffer.Slice(offset, Math.Min(RelayClient.MaxMessageBytes, buffer.Length - offset));
                await _socket.SendAsync(part, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            }
        }
        catch (WebSocketException ex)
        {
            throw new IOException("Aktarıcı bağlantısı koptu", ex);
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    /// <summary>
    /// Blocks on the async path; the socket offers no synchronous API.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Ends this seat with the given close status; the relay then closes the other seat.</summary>
    public async Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken ct = default)
    {
        // Sends our close frame without waiting for the relay's reply.
        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await _socket.CloseOutputAsync(status, description, ct).ConfigureAwait(false);
    }

    public override async ValueTask DisposeAsync()
    {
        // Shares the flag with Dispose(bool), so whichever path runs first does the cleanup and
        // the other does nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try
        {
            // Gives the close frame at most one second so disposal cannot hang on a stalled relay.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
        }
        _socket.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        // The synchronous path sends no close frame; it only disposes the socket.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
            _socket.Dispose();
        base.Dispose(disposing);
    }

    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
