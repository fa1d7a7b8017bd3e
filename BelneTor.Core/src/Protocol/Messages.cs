/*
 * Defines the MessagePack contracts for device registration, connection requests and responses,
 * peer address exchange, tiled screen updates, mouse and keyboard input, and session joins. Each
 * is a plain property bag; the integer Key attributes, not the property names, decide the wire
 * layout, so keys must stay stable for peers to interoperate.
 */
using MessagePack;

namespace BelneTor.Core.Protocol;

[MessagePackObject]
public sealed class RegisterMessage
{
    [Key(0)]
    public string DeviceId { get; set; } = string.Empty;

    [Key(1)]
    public string? DisplayName { get; set; }

    [Key(2)]
    public string PasswordHash { get; set; } = string.Empty;
}

[MessagePackObject]
public sealed class RegisterResponseMessage
{
    [Key(0)]
    public bool Success { get; set; }

    [Key(1)]
    public string DeviceId { get; set; } = string.Empty;

    [Key(2)]
    public string? Error { get; set; }
}

[MessagePackObject]
public sealed class ConnectRequestMessage
{
    [Key(0)]
    public string SourceDeviceId { get; set; } = string.Empty;

    [Key(1)]
    public string TargetDeviceId { get; set; } = string.Empty;

    [Key(2)]
    public string? Password { get; set; }

    [Key(3)]
    public string? Otp { get; set; }

    /// <summary>
    /// The responder answers with ConnectResponseMessage.GrantedPermissions, a separate field, so a
    /// grant can differ from what was requested here.
    /// </summary>
    [Key(4)]
    public ConnectionPermissions RequestedPermissions { get; set; }

    [Key(5)]
    public string? SessionId { get; set; }
}

[MessagePackObject]
public sealed class ConnectResponseMessage
{
    [Key(0)]
    public string SessionId { get; set; } = string.Empty;

    [Key(1)]
    public bool Accepted { get; set; }

    [Key(2)]
    public string? Reason { get; set; }

    [Key(3)]
    public ConnectionPermissions GrantedPermissions { get; set; }

    /// <summary>
    /// SessionKey and CertificateSha256 are nullable on this message, while
    /// PeerInfoMessage.SessionKey defaults to an empty array, so readers of this type must handle
    /// null.
    /// </summary>
    [Key(4)]
    public byte[]? SessionKey { get; set; }

    [Key(5)]
    public byte[]? CertificateSha256 { get; set; }
}

[MessagePackObject]
public sealed class PeerInfoMessage
{
    [Key(0)]
    public string SessionId { get; set; } = string.Empty;

    [Key(1)]
    public string PeerAddress { get; set; } = string.Empty;

    [Key(2)]
    public int PeerPort { get; set; }

    [Key(3)]
    public byte[] SessionKey { get; set; } = [];

    [Key(4)]
    public byte[]? CertificateSha256 { get; set; }
}

[MessagePackObject]
public sealed class ScreenUpdateMessage
{
    /// <summary>
    /// Tile edge in pixels; each ScreenTileData still records its own Width and Height rather than
    /// assuming this size.
    /// </summary>
    public const int TileSize = 64;
    public const int MaxPayloadBytes = 1024 * 1024;

    [Key(0)]
    public int Width { get; set; }

    [Key(1)]
    public int Height { get; set; }

    [Key(2)]
    public int MonitorIndex { get; set; }

    [Key(3)]
    public long UpdateId { get; set; }

    [Key(4)]
    public bool EndOfUpdate { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null, so a message with no tiles still serializes a
    /// valid collection.
    /// </summary>
    [Key(5)]
    public ScreenTileData[] Tiles { get; set; } = [];
}

[MessagePackObject]
public sealed class ScreenTileData
{
    [Key(0)]
    public int X { get; set; }

    [Key(1)]
    public int Y { get; set; }

    [Key(2)]
    public int Width { get; set; }

    [Key(3)]
    public int Height { get; set; }

    /// <summary>
    /// Opaque bytes; this type does not fix how the tile pixels are encoded.
    /// </summary>
    [Key(4)]
    public byte[] Data { get; set; } = [];
}

[MessagePackObject]
public sealed class MouseEventMessage
{
    [Key(0)]
    public int X { get; set; }

    [Key(1)]
    public int Y { get; set; }

    [Key(2)]
    public MouseAction Action { get; set; }

    [Key(3)]
    public int ScrollDelta { get; set; }
}

[MessagePackObject]
public sealed class KeyboardEventMessage
{
    [Key(0)]
    public ushort VirtualKeyCode { get; set; }

    [Key(1)]
    public bool IsKeyDown { get; set; }

    [Key(2)]
    public ushort ScanCode { get; set; }
}

/// <summary>
/// Its fields line up with PendingSessionApprovals.TryConsume, which takes a session id, a device
/// id and a key, and returns MissingKey when the key is null or empty.
/// </summary>
[MessagePackObject]
public sealed class SessionJoinMessage
{
    [Key(0)]
    public string DeviceId { get; set; } = string.Empty;

    [Key(1)]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>Optional human label for the connecting endpoint.</summary>
    [Key(2)]
    public string? DisplayName { get; set; }

    /// <summary>One-shot local approval proof. Secret-bearing: it must never be logged or persisted.</summary>
    [Key(3)]
    public byte[]? SessionKey { get; set; }
}
