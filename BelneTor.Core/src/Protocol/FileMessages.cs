/*
 * Defines the MessagePack wire messages for a file transfer: accepting or refusing it, carrying
 * numbered data chunks, and reporting completion with a checksum or error. TransferId ties each
 * message to its transfer.
 */
using MessagePack;

namespace BelneTor.Core.Protocol;
[MessagePackObject]
public sealed class FileTransferResponseMessage
{
    [Key(0)] public string TransferId { get; set; } = "";
    [Key(1)] public bool Accepted { get; set; }
}

[MessagePackObject]
public sealed class FileTransferDataMessage
{
    [Key(0)] public string TransferId { get; set; } = "";
    /// <summary>
    /// ChunkIndex places this chunk within the transfer named by TransferId.
    /// </summary>
    [Key(1)] public int ChunkIndex { get; set; }
    [Key(2)] public byte[] Data { get; set; } = Array.Empty<byte>();
}

[MessagePackObject]
public sealed class FileTransferCompleteMessage
{
    [Key(0)] public string TransferId { get; set; } = "";
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Checksum { get; set; } = "";
    [Key(3)] public string? Error { get; set; }
}
