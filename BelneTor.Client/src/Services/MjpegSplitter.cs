namespace BelneTor.Client.Services;

/// <summary>
/// Cuts a stream of concatenated JPEG images into SOI..EOI frames. A frame that
/// outgrows the buffer is dropped and counted in <see cref="Oversized"/>.
/// </summary>
public sealed class MjpegSplitter
{
    private readonly byte[] _frame;
    private int _length;
    private bool _inFrame;
    /// <summary>
    /// Carried across Push calls, so an FF D8 or FF D9 split between two reads is still found.
    /// </summary>
    private bool _previousWasFF;

    public MjpegSplitter(int maxFrameBytes)
    {
        _frame = new byte[maxFrameBytes];
    }

    public int Oversized { get; private set; }

    /// <summary>Feeds bytes; each completed frame is handed to <paramref name="onFrame"/>
    /// as a fresh array.</summary>
    public void Push(ReadOnlySpan<byte> data, Action<byte[]> onFrame)
    {
        foreach (var b in data)
        {
            var afterFF = _previousWasFF;
            _previousWasFF = b == 0xFF;
            if (!_inFrame)
            {
                // Outside a frame, bytes are discarded until an FF D8 pair appears.
                if (afterFF && b == 0xD8)
                {
                    _frame[0] = 0xFF;
                    _frame[1] = 0xD8;
                    _length = 2;
                    _inFrame = true;
                }
                continue;
            }
            // A full buffer drops the frame, and bytes are then skipped until the next FF D8.
            if (_length == _frame.Length)
            {
                Oversized++;
                _inFrame = false;
                continue;
            }
            _frame[_length++] = b;
            if (afterFF && b == 0xD9)
            {
                // Copied because _frame is reused for the next image.
                onFrame(_frame.AsSpan(0, _length).ToArray());
                _inFrame = false;
                _previousWasFF = false;
            }
        }
    }
}
