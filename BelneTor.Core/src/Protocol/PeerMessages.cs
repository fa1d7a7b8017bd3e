using MessagePack;

namespace BelneTor.Core.Protocol;
[MessagePackObject]
public sealed class PeerProfileMessage
{
    /// <summary>Bound on one display-name profile update.</summary>
    public const int MaxPayloadBytes = 1024;

    /// <summary>The peer's current, optional human-readable name.</summary>
    [Key(0)] public string? DisplayName { get; set; }
}

[MessagePackObject]
public sealed class PresenterMessage
{
    /// <summary>Bound on one presenter claim / stop / tell-me-who frame.</summary>
    public const int MaxPayloadBytes = 1024;

    /// <summary>
    /// The enum is serialized as its numeric value, so reordering PresenterAction members changes
    /// what existing peers read.
    /// </summary>
    [Key(0)] public PresenterAction Action { get; set; }
    /// <summary>The presenting device's id.</summary>
    [Key(1)] public string? PresenterDeviceId { get; set; }
    /// <summary>The presenter's display name.</summary>
    [Key(2)] public string? PresenterName { get; set; }
}

[MessagePackObject]
public sealed class PingMessage
{
    /// <summary>
    /// Timestamps are raw longs with no unit or clock fixed here, so both ends must use the same
    /// one.
    /// </summary>
    [Key(0)] public long SentTimestamp { get; set; }
    [Key(1)] public long BytesSent { get; set; }
}

[MessagePackObject]
public sealed class PongMessage
{
    [Key(0)] public long OriginalTimestamp { get; set; }
    [Key(1)] public long BytesReceived { get; set; }
}
