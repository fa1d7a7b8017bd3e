/*
 * Turns an RTMP byte stream back into whole messages. Each ReadMessageAsync call reads chunk after
 * chunk, and for each one it decodes the basic header (fmt and chunk stream id), updates that
 * chunk stream's State from the fmt-specific header, and appends at most _chunkSize payload bytes
 * to the stream's Partial buffer. The call returns when any stream's message is full, so chunks
 * from different streams may interleave and unfinished buffers stay in _states between calls. A
 * Set Chunk Size message changes how much later chunks carry. All reads share _scratch, so calls
 * must not overlap.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelneTor.Client.Services.Studio;

/// <summary>Incremental chunk demultiplexer (every fmt honoured).</summary>
internal sealed class RtmpChunkReader
{
    public const byte TypeSetChunkSize = 1;
    public const byte TypeAmf3Command = 17;
    public const byte TypeAmf0Command = 20;

    // 0 is illegal and the top bit must be zero; larger sizes are rejected.
    private const int MaxChunkSize = 0x0100_0000;

    private readonly Stream _stream;
    private readonly Dictionary<int, State> _states = new();
    /// <summary>
    /// Header fields land at offsets 0-10, an extended timestamp at 12-15, and a single
    /// basic-header byte at 15; these uses never overlap in time.
    /// </summary>
    private readonly byte[] _scratch = new byte[16];
    /// <summary>
    /// This is the size until the peer sends a Set Chunk Size message.
    /// </summary>
    private int _chunkSize = 128;

    public RtmpChunkReader(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>Returns null on clean EOF between messages.</summary>
    public async Task<RtmpMessage?> ReadMessageAsync(CancellationToken ct)
    {
        State state;
        int csid;
        while (true)
        {
            var b = await ReadByteAsync(ct).ConfigureAwait(false);
            if (b < 0) return null;
            int fmt = b >> 6;
            csid = b & 0x3F;
            // Id 0 selects the two-byte form (64-319); id 1 selects the three-byte little-endian
            // form, so bytes 0x10 then 0x01 give 64 + 16 + 256 = 336.
            if (csid == 0) csid = 64 + await ReadRequiredByteAsync(ct).ConfigureAwait(false);
            else if (csid == 1)
            {
                int b1 = await ReadRequiredByteAsync(ct).ConfigureAwait(false);
                csid = 64 + b1 + (await ReadRequiredByteAsync(ct).ConfigureAwait(false)) * 256;
            }

            // Only fmt 0 carries every field, so it is the only format that can open a stream that
            // has no State yet.
            if (!_states.TryGetValue(csid, out state!))
            {
                if (fmt != 0)
                    throw new InvalidDataException("Chunk stream starts without a full header");
                state = new State();
                _states[csid] = state;
            }

            // This is decided before the header is parsed, because fmt 3 needs it to choose
            // whether to re-add the delta.
            bool newMessage = state.Partial == null;
            switch (fmt)
            {
                case 0:
                    await ReadExactAsync(11, ct).ConfigureAwait(false);
                    uint raw0 = Read24(0);
                    state.Length = (int)Read24(3);
                    state.Type = _scratch[6];
                    state.StreamId = BinaryPrimitives.ReadUInt32LittleEndian(_scratch.AsSpan(7));
                    // A 24-bit field of 0xFFFFFF means a four-byte timestamp follows the header.
                    state.Extended = raw0 == 0xFFFFFF;
                    state.TsField = state.Extended ? await ReadUInt32Async(ct).ConfigureAwait(false) : raw0;
                    state.Timestamp = state.TsField;
                    break;
                case 1:
                    await ReadExactAsync(7, ct).ConfigureAwait(false);
                    uint raw1 = Read24(0);
                    state.Length = (int)Read24(3);
                    state.Type = _scratch[6];
                    state.Extended = raw1 == 0xFFFFFF;
                    state.TsField = state.Extended ? await ReadUInt32Async(ct).ConfigureAwait(false) : raw1;
                    // fmt 1 and fmt 2 carry deltas: an fmt 0 at 1000, then an fmt 1 delta of 40,
                    // gives 1040; a following fmt 3 new message gives 1080.
                    state.Timestamp += state.TsField;
                    break;
                case 2:
                    await ReadExactAsync(3, ct).ConfigureAwait(false);
                    uint raw2 = Read24(0);
                    state.Extended = raw2 == 0xFFFFFF;
                    state.TsField = state.Extended ? await ReadUInt32Async(ct).ConfigureAwait(false) : raw2;
                    state.Timestamp += state.TsField;
                    break;
                default:
                    // A stream in extended mode repeats the four-byte field on fmt 3 chunks as
                    // well; it is read only to stay aligned.
                    if (state.Extended) await ReadUInt32Async(ct).ConfigureAwait(false);
                    // A fmt3 starting a NEW message repeats the previous DELTA
                    // (RTMP 1.0 S5.3.3: "timestamp delta will be applied
                    // again").
                    if (newMessage) state.Timestamp += state.TsField;
                    break;
            }

            // Continuation chunks must be fmt 3, since any other header would redefine a message
            // that is half filled.
            if (fmt != 3 && !newMessage)
                throw new InvalidDataException("New message header inside an unfinished message");
            if (newMessage)
            {
                // A zero Length makes toRead 0, so the message completes on its header chunk.
                state.Partial = new byte[state.Length];
                state.Filled = 0;
            }

            // A 300-byte payload with a 128-byte chunk size arrives as 128, 128, then 44 bytes.
            int toRead = Math.Min(_chunkSize, state.Length - state.Filled);
            if (toRead > 0)
            {
                await _stream.ReadExactlyAsync(state.Partial!.AsMemory(state.Filled, toRead), ct).ConfigureAwait(false);
                state.Filled += toRead;
            }

            if (state.Filled == state.Length) break;
        }

        // Clearing Partial marks the next chunk on this stream as a new message, while the other
        // State fields remain the defaults for compressed headers.
        var payload = state.Partial!;
        state.Partial = null;
        var message = new RtmpMessage(csid, state.Timestamp, state.Type, state.StreamId, payload);
        if (message.Type == TypeSetChunkSize)
        {
            if (payload.Length < 4) throw new InvalidDataException("Short Set Chunk Size");
            // The top bit is masked off. The new size applies from the next chunk read.
            int size = (int)(BinaryPrimitives.ReadUInt32BigEndian(payload) & 0x7FFFFFFFu);
            if (size is < 1 or > MaxChunkSize) throw new InvalidDataException("Invalid chunk size");
            _chunkSize = size;
        }

        return message;
    }

    private uint Read24(int offset) => (uint)_scratch[offset] << 16 | (uint)_scratch[offset + 1] << 8
        | _scratch[offset + 2];

    private async Task ReadExactAsync(int count, CancellationToken ct) =>
        await _stream.ReadExactlyAsync(_scratch.AsMemory(0, count), ct).ConfigureAwait(false);

    private async Task<uint> ReadUInt32Async(CancellationToken ct)
    {
        await _stream.ReadExactlyAsync(_scratch.AsMemory(12, 4), ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt32BigEndian(_scratch.AsSpan(12));
    }

    /// <summary>
    /// A zero-byte read means EOF and gives -1, which ReadMessageAsync treats as a clean end only
    /// on the first byte of a chunk.
    /// </summary>
    private async Task<int> ReadByteAsync(CancellationToken ct) =>
        await _stream.ReadAsync(_scratch.AsMemory(15, 1), ct).ConfigureAwait(false) == 1 ? _scratch[15] : -1;

    private async Task<int> ReadRequiredByteAsync(CancellationToken ct)
    {
        int b = await ReadByteAsync(ct).ConfigureAwait(false);
        if (b < 0) throw new EndOfStreamException();
        return b;
    }

    private sealed class State
    {
        /// <summary>
        /// Timestamp is the running absolute value. TsField is the last raw field, either an
        /// absolute value or a delta.
        /// </summary>
        public uint Timestamp, TsField;
        public bool Extended;
        public int Length;
        public byte Type;
        public uint StreamId;
        public byte[]? Partial;
        public int Filled;
    }
}
