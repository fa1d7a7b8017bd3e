/*
 * Declares MessagePack payloads for chat text, clipboard text, clipboard images and file-transfer
 * requests, each tagged with a sender device id. Only ClipboardImageMessage carries logic. Its
 * IsValid chains three checks: the PNG byte length, TryReadPngSize's header read, and
 * IsAcceptableSize's dimension limits. An image passes only when its declared Width and Height
 * match the PNG header and stay within those limits.
 */
using MessagePack;

namespace BelneTor.Core.Protocol;

[MessagePackObject]
public sealed class ChatMessageData
{
    /// <summary>
    /// 4000 UTF-16 chars encode to at most 12,000 UTF-8 bytes, which stays under the 16,384-byte
    /// MaxPayloadBytes below.
    /// </summary>
    public const int MaxTextLength = 4000;
    public const int MaxPayloadBytes = 16 * 1024;

    /// <summary>
    /// Integer keys fix each property's position in the serialized MessagePack array, so
    /// renumbering or reusing a key breaks compatibility with peers built against the old layout.
    /// </summary>
    [Key(0)]
    public string Text { get; set; } = string.Empty;

    [Key(1)]
    public string SenderDeviceId { get; set; } = string.Empty;

    [Key(2)]
    public long TimestampUtc { get; set; }
}

[MessagePackObject]
public sealed class ClipboardDataMessage
{
    [Key(0)]
    public string Text { get; set; } = string.Empty;

    [Key(1)]
    public string SenderDeviceId { get; set; } = string.Empty;

    [Key(2)]
    public long TimestampUtc { get; set; }
}

[MessagePackObject]
public sealed class ClipboardImageMessage
{
    public const int MaxPngBytes = 8 * 1024 * 1024;
    public const int MaxSide = 8192;
    /// <summary>Decode budget, well below MaxSide²: bounds the cost of decoding a peer-chosen PNG header.</summary>
    public const long MaxPixels = 40_000_000;
    /// <summary>
    /// Leaves 256 bytes above the largest accepted PNG of 8,388,608 bytes.
    /// </summary>
    public const int MaxPayloadBytes = MaxPngBytes + 256;

    [Key(0)]
    public byte[] Png { get; set; } = [];

    [Key(1)]
    public int Width { get; set; }

    [Key(2)]
    public int Height { get; set; }

    [Key(3)]
    public string SenderDeviceId { get; set; } = string.Empty;

    [Key(4)]
    public long TimestampUtc { get; set; }

    public bool IsValid()
    {
        if (Png is not { Length: > 0 and <= MaxPngBytes }) return false;
        // A header that cannot be read, or that disagrees with the declared Width or Height, fails
        // here, so the declared size cannot understate what a decoder would face.
        if (!TryReadPngSize(Png, out var width, out var height) || width != Width || height != Height) return false;
        return IsAcceptableSize(width, height);
    }

    /// <summary>
    /// Example: 8192x8192 passes both side checks but is 67,108,864 pixels, over MaxPixels, so it
    /// is rejected; 6000x6000 (36,000,000 pixels) passes.
    /// </summary>
    public static bool IsAcceptableSize(int width, int height)
        => width is > 0 and <= MaxSide && height is > 0 and <= MaxSide && (long)width * height <= MaxPixels;

    /// <summary>Reads only the fixed PNG signature + IHDR dimensions: enough to bound the decode without
    /// decoding anything. CRC is deliberately not verified on this peer-supplied input.</summary>
    public static bool TryReadPngSize(ReadOnlySpan<byte> png, out int width, out int height)
    {
        width = height = 0;
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // Needs at least 24 bytes: the 8-byte signature, then the IHDR chunk's 4-byte length and
        // 4-byte type, then the two 4-byte dimensions read below.
        if (png.Length < 24 || !png[..8].SequenceEqual(signature)) return false;
        if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R') return false;
        var w = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16, 4));
        var h = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20, 4));
        // Values above int.MaxValue are rejected so the casts below cannot turn them negative.
        if (w > int.MaxValue || h > int.MaxValue) return false;
        width = (int)w;
        height = (int)h;
        return true;
    }
}

[MessagePackObject]
public sealed class FileTransferRequestMessage
{
    [Key(0)]
    public string TransferId { get; set; } = string.Empty;

    [Key(1)]
    public string FileName { get; set; } = string.Empty;

    [Key(2)]
    public long FileSize { get; set; }

    [Key(3)]
    public string SenderDeviceId { get; set; } = string.Empty;

    [Key(4)]
    public int TotalChunks { get; set; }
}
