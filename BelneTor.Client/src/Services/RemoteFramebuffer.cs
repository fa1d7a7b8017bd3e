/*
 * Keeps a 4-byte-per-pixel copy of a remote frame, built up from LZ4-compressed tiles of at most
 * 64×64 pixels. Apply checks and decodes every tile before taking the lock, then resizes the
 * buffer if needed and copies the tiles in, growing a single dirty rectangle that bounds all
 * changes. CopyChangedTo copies that rectangle to a caller's native surface and empties it, so a
 * caller must pass the Generation it sized its destination for. One lock guards the pixels, size,
 * generation and dirty rectangle for Apply and every reader.
 */
using K4os.Compression.LZ4;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Services;

/// <summary>
/// Bu istemcinin izlediği monitörün anlık görüntüsü (piksel başına 4 bayt). Gelen karolarla güncellenir;
/// Generation sayacı boyut her değiştiğinde artar.
/// </summary>
public sealed class RemoteFramebuffer
{
    private const int TileSize = 64;

    private readonly object _lock = new();
    private byte[] _pixels = [];

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int MonitorIndex { get; private set; }
    public int Generation { get; private set; }
    /// <summary>
    /// Reads size and generation together under the lock, so a caller never pairs a new size with
    /// an old generation.
    /// </summary>
    public (int Width, int Height, int Generation) Shape
    {
        get
        {
            lock (_lock)
                return (Width, Height, Generation);
        }
    }

    public bool Apply(ScreenUpdateMessage update)
    {
        if (!ScreenFrameLimits.IsValidSize(update.Width, update.Height))
            return false;
        // This is the upper bound on tiles for the frame: a 100x70 frame gives (100+63)/64 = 2
        // columns and (70+63)/64 = 2 rows, so at most 4 tiles.
        var maximumTileCount = (update.Width + TileSize - 1) / TileSize
            * ((update.Height + TileSize - 1) / TileSize);
        if (update.Tiles is null || update.Tiles.Length > maximumTileCount)
            return false;
        // All tiles are checked and decompressed before the lock is taken, so one bad tile rejects
        // the whole update and leaves the current frame untouched.
        var decoded = new byte[update.Tiles.Length][];
        for (var index = 0; index < update.Tiles.Length; index++)
        {
            var tile = update.Tiles[index];
            // The subtraction form of the bounds check keeps X + Width inside the frame width, and
            // likewise for Y and Height.
            if (tile is null || tile.Data is null || tile.Width is < 1 or > TileSize
                || tile.Height is < 1 or > TileSize
                || tile.X < 0 || tile.Y < 0 || tile.X > update.Width - tile.Width || tile.Y > update.Height - tile.Height)
                return false;
            var pixels = new byte[tile.Width * tile.Height * 4];
            // A tile must decompress to exactly Width*Height*4 bytes; any other length rejects the
            // update.
            if (LZ4Codec.Decode(tile.Data, 0, tile.Data.Length, pixels, 0, pixels.Length) != pixels.Length)
                return false;
            decoded[index] = pixels;
        }
        lock (_lock)
        {
            if (update.Width != Width || update.Height != Height)
            {
                Width = update.Width;
                Height = update.Height;
                // On a size change the new buffer starts zeroed, the generation moves on so older
                // destinations are refused, and the dirty rectangle is emptied and then set to the
                // full frame.
                _pixels = new byte[Width * Height * 4];
                Generation++;
                _dirtyRight = _dirtyLeft;
                MarkDirty(0, 0, Width, Height);
            }
            MonitorIndex = update.MonitorIndex;
            var rowBytes = Width * 4;
            for (var tileIndex = 0; tileIndex < decoded.Length; tileIndex++)
            {
                var tile = update.Tiles![tileIndex];
                var tileRowBytes = tile.Width * 4;
                // Each tile row goes to its own offset in the frame, because tile rows are
                // tile.Width*4 bytes apart while frame rows are Width*4 bytes apart.
                for (var row = 0; row < tile.Height; row++)
                    decoded[tileIndex].AsSpan(row * tileRowBytes, tileRowBytes)
                        .CopyTo(_pixels.AsSpan((tile.Y + row) * rowBytes + tile.X * 4));
                MarkDirty(tile.X, tile.Y, tile.X + tile.Width, tile.Y + tile.Height);
            }
        }
        return true;
    }

    /// <summary>
    /// The dirty rectangle is half-open, with right and bottom exclusive; right &lt;= left marks it
    /// as empty.
    /// </summary>
    private int _dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom;

    private void MarkDirty(int left, int top, int right, int bottom)
    {
        // An empty rectangle is replaced rather than merged, so the leftover left and top values
        // from a consumed rectangle cannot widen the union.
        if (_dirtyRight <= _dirtyLeft)
        {
            (_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom) = (left, top, right, bottom);
            return;
        }
        _dirtyLeft = Math.Min(_dirtyLeft, left);
        _dirtyTop = Math.Min(_dirtyTop, top);
        _dirtyRight = Math.Max(_dirtyRight, right);
        _dirtyBottom = Math.Max(_dirtyBottom, bottom);
    }

    /// <summary>
    /// Copies only the rectangle changed since the last call into a destination of the same size with the given
    /// stride. Returns false when the generation no longer matches or nothing has changed.
    /// </summary>
    public unsafe bool CopyChangedTo(
        IntPtr destination,
        int destinationStride,
        int expectedGeneration,
        bool everything = false)
    {
        lock (_lock)
        {
            // A generation mismatch means the frame was resized after the caller sized its
            // destination.
            if (expectedGeneration != Generation || Width == 0)
                return false;
            // everything forces a full copy of the frame.
            if (everything)
                MarkDirty(0, 0, Width, Height);
            if (_dirtyRight <= _dirtyLeft)
                return false;
            var sourceStride = Width * 4;
            // Only the columns from left to right within the changed rows are copied; destination
            // offsets use the caller's stride, which may differ from Width*4.
            var changedBytes = (_dirtyRight - _dirtyLeft) * 4;
            var target = (byte*)destination;
            fixed (byte* sourcePixels = _pixels)
                for (var row = _dirtyTop; row < _dirtyBottom; row++)
                {
                    Buffer.MemoryCopy(
                        sourcePixels + (long)row * sourceStride + _dirtyLeft * 4,
                        target + (long)row * destinationStride + _dirtyLeft * 4,
                        changedBytes, changedBytes);
                }
            _dirtyRight = _dirtyLeft; // consumed: the next call copies nothing until new tiles arrive
            return true;
        }
    }

    /// <summary>
    /// Copies the whole frame when the requested size matches the current one.
    /// </summary>
    public bool CopyTo(byte[] destination, int width, int height)
    {
        lock (_lock)
        {
            // An empty frame is also refused.
            if (width != Width || height != Height || destination.Length != _pixels.Length || Width == 0)
                return false;
            _pixels.CopyTo(destination, 0);
            return true;
        }
    }

    /// <summary>
    /// Returns an independent copy taken under the lock, so later updates do not change it.
    /// </summary>
    public byte[] Snapshot()
    {
        lock (_lock)
            return (byte[])_pixels.Clone();
    }

    public double BlackPercent()
    {
        lock (_lock)
        {
            var total = 0;
            var black = 0;
            // Samples one pixel in every 16 (every 64 bytes) and counts it black when its first
            // three bytes are zero, ignoring the fourth; a 1920x1080 frame gives 129,600 samples.
            for (var index = 0; index + 3 < _pixels.Length; index += 64)
            {
                total++;
                if (_pixels[index] == 0 && _pixels[index + 1] == 0 && _pixels[index + 2] == 0)
                    black++;
            }
            // An empty frame reports 0 rather than dividing by zero.
            return total == 0 ? 0 : 100.0 * black / total;
        }
    }
}
