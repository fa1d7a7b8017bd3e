using System.IO;
using BelneTor.Core.Protocol;
using BelneTor.Core.Services;

namespace BelneTor.Network;

/// <summary>
/// The encrypted peer link: frames of [type:1][length:4][MessagePack payload], framed exactly as
/// <see cref="PacketSerializer"/> does, over TLS on a TCP socket or on the relay stream.
/// </summary>
public sealed class StreamConnection : IAsyncDisposable
{
    private readonly Stream _stream;
    /// <summary>Concurrent senders (ping, pumps, broadcasters, transfers) write whole frames one at a time.</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly byte[] _header = new byte[PacketSerializer.HeaderSize];
    private readonly byte[] _drain = new byte[16 * 1024];
    private int _disposed;
    private volatile bool _faulted;

    public StreamConnection(Stream stream, bool isRelayed)
    {
        _stream = stream;
        IsRelayed = isRelayed;
    }

    public bool IsConnected => Volatile.Read(ref _disposed) == 0 && !_faulted;
    public bool IsRelayed { get; }
    /// <summary>Where the bytes this link carries, frame headers included, are added up; null counts nothing.</summary>
    public ConnectionStatsService? Stats { get; set; }

    /// <summary>
    /// Reads one frame. The declared length is checked against the cap for its type before any
    /// payload buffer exists: above a positive cap is a protocol violation; a zero cap drains the
    /// payload and returns it empty so framing stays in sync. Null means the peer closed the link
    /// at a frame boundary.
    /// </summary>
    public async Task<(MessageType Type, byte[] Payload)?> ReceiveAsync(Func<MessageType, int> maxPayloadFor,
        CancellationToken ct)
    {
        var got = 0;
        while (got < _header.Length)
        {
            var n = await _stream.ReadAsync(_header.AsMemory(got), ct).ConfigureAwait(false);
            if (n == 0)
            {
                if (got == 0) return null;
                throw new EndOfStreamException("Bağlantı çerçeve ortasında kapandı");
            }
            got += n;
        }

        var (type, length) = PacketSerializer.ReadHeader(_header);
        var cap = maxPayloadFor(type);
        if (cap <= 0)
        {
            for (var left = length; left > 0;)
            {
                var n = await _stream.ReadAsync(_drain.AsMemory(0, Math.Min(left, _drain.Length)), ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("Bağlantı çerçeve ortasında kapandı");
                left -= n;
            }
            Stats?.AddBytesReceived(_header.Length + length);
            return (type, []);
        }
        if (length > cap)
            throw new InvalidDataException($"{type} mesajı sınırı aşıyor: {length} > {cap} bayt");

        var payload = new byte[length];
        await _stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        Stats?.AddBytesReceived(_header.Length + length);
        return (type, payload);
    }

    /// <summary>
    /// Writes one whole frame. The token is honoured only while waiting for the write lock: a frame
    /// cut in half cannot be resumed, so a failed write faults the connection instead.
    /// </summary>
    public async Task SendAsync(MessageType type, byte[] payload, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) == 1, this);
        if (payload.Length > PacketSerializer.AbsoluteMaxPayloadBytes)
            throw new InvalidOperationException($"Mesaj çok büyük: {payload.Length} bayt");

        var frame = new byte[PacketSerializer.HeaderSize + payload.Length];
        frame[0] = (byte)type;
        BitConverter.TryWriteBytes(frame.AsSpan(1, 4), payload.Length);
        payload.CopyTo(frame, PacketSerializer.HeaderSize);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_faulted) throw new IOException("Bağlantı koptu");
            await _stream.WriteAsync(frame, CancellationToken.None).ConfigureAwait(false);
            await _stream.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            Stats?.AddBytesSent(frame.Length);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _faulted = true;
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Idempotent; a pending receive ends with an exception once the stream is gone.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try
        {
            await _stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}
