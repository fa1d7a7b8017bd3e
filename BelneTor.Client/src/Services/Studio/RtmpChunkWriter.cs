using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelneTor.Client.Services.Studio;

/// <summary>Outgoing chunker; applies the Set Chunk Size messages it sends
/// to the chunks that follow them.</summary>
internal sealed class RtmpChunkWriter
{
    private readonly Stream _stream;
    /// <summary>
    /// Both peers start at 128 until a Set Chunk Size goes out.
    /// </summary>
    private int _chunkSize = 128;

    // Stopwatch timestamp of the write in flight, 0 when idle. Read and
    // written through Volatile so the watchdog thread sees it.
    private long _writeStarted;

    public RtmpChunkWriter(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// How long the in-flight message's upstream write has made no progress,
    /// or ZERO when none is in flight — the fact the reconnect supervisor
    /// acts on. See UpstreamStalledFor.
    /// </summary>
    public TimeSpan WriteStalledFor
    {
        get
        {
            // A zero stamp means idle. Volatile.Read pairs with the writes around the stream
            // write.
            long started = Volatile.Read(in _writeStarted);
            return started == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(started);
        }
    }

    public async Task WriteMessageAsync(RtmpMessage m, CancellationToken ct)
    {
        // 0xFFFFFF itself is the marker, so that value also goes in the extended field.
        bool extended = m.Timestamp >= 0xFFFFFF;
        // At least one chunk, so an empty payload still gets its header. Example: 300 bytes at 128
        // is 3 chunks.
        int chunks = Math.Max(1, (m.Payload.Length + _chunkSize - 1) / _chunkSize);

        int bh = m.ChunkStreamId < 64 ? 1 : m.ChunkStreamId < 320 ? 2 : 3;
        // One fmt 0 header, plus a basic header and any extended timestamp per continuation chunk.
        // Example: csid 3, 300 bytes, no extension: 1 + 11 + 300 + 2 * 1 = 314.
        var b = new byte[bh + 11 + (extended ? 4 : 0) + m.Payload.Length + (chunks - 1) * (bh + (extended ? 4 : 0))];
        int p = 0;
        p = WriteBasicHeader(b, p, 0, m.ChunkStreamId);
        Write24(b, p, extended ? 0xFFFFFF : m.Timestamp); Write24(b, p + 3, (uint)m.Payload.Length);
        b[p + 6] = m.Type; BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 7), m.StreamId); p += 11;
        if (extended) { BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p), m.Timestamp); p += 4; }
        for (int off = 0; off < m.Payload.Length;)
        {
            if (off > 0)
            {
                p = WriteBasicHeader(b, p, 3, m.ChunkStreamId);
                // Every fmt 3 chunk repeats the extended timestamp, as the reader expects.
                if (extended) { BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p), m.Timestamp); p += 4; }
            }
            int take = Math.Min(_chunkSize, m.Payload.Length - off);
            // off overshoots only on the last chunk, which ends the loop.
            m.Payload.AsSpan(off, take).CopyTo(b.AsSpan(p)); p += take; off += _chunkSize;
        }
        // try/finally, not before/after: if the write throws, a leaked stale
        // stamp would look like a stalled write.
        Volatile.Write(ref _writeStarted, Stopwatch.GetTimestamp());
        try { await _stream.WriteAsync(b.AsMemory(0, p), ct).ConfigureAwait(false); }
        finally { Volatile.Write(ref _writeStarted, 0); }
        // Mutate only after the Set Chunk Size message left under the OLD size,
        // so subsequent writes observe the new size.
        if (m.Type == RtmpChunkReader.TypeSetChunkSize && m.Payload.Length >= 4)
            _chunkSize = (int)(BinaryPrimitives.ReadUInt32BigEndian(m.Payload) & 0x7FFFFFFFu);
    }

    private static int WriteBasicHeader(byte[] b, int p, int fmt, int csid)
    {
        if (csid < 64) { b[p] = (byte)(fmt << 6 | csid); return p + 1; }
        if (csid < 320) { b[p] = (byte)(fmt << 6); b[p + 1] = (byte)(csid - 64); return p + 2; }
        // The three-byte form carries csid - 64 as a low byte then a high byte, matching the
        // reader.
        b[p] = (byte)(fmt << 6 | 1); b[p + 1] = (byte)((csid - 64) & 0xFF); b[p + 2] = (byte)((csid - 64) >> 8); return p + 3;
    }

    private static void Write24(byte[] b, int p, uint v) { b[p] = (byte)(v >> 16); b[p + 1] = (byte)(v >> 8); b[p + 2] = (byte)v; }
}
