using MessagePack;

namespace BelneTor.Core.Protocol;
[MessagePackObject]
public sealed class AudioDataMessage
{
    [Key(0)] public byte[] OpusData { get; set; } = Array.Empty<byte>();
    [Key(1)] public int SampleRate { get; set; }
    [Key(2)] public int Channels { get; set; }
    [Key(3)] public long Timestamp { get; set; }
    [Key(4)] public int FrameSize { get; set; }
}

/// <summary>
/// RelayedCameraMessage derives its bound from MaxJpegBytes (256 KiB = 262,144 bytes).
/// </summary>
[MessagePackObject]
public sealed class CameraFrameMessage
{
    /// <summary>Largest JPEG accepted from a peer.</summary>
    public const int MaxJpegBytes = 256 * 1024;

    [Key(0)] public byte[] Jpeg { get; set; } = Array.Empty<byte>();
    [Key(1)] public long Timestamp { get; set; }
}

[MessagePackObject]
public sealed class CameraStateMessage
{
    [Key(0)] public bool Enabled { get; set; }
}

/// <summary>
/// RelayedMicMessage derives its bound from this constant, so changing it changes both.
/// </summary>
[MessagePackObject]
public sealed class MicStateMessage
{
    /// <summary>Upper bound for a captured mic frame.</summary>
    public const int MaxMicPayloadBytes = 4 * 1024;

    [Key(0)] public bool Enabled { get; set; }
}

/// <summary>
/// The bound is 4,096 + 128 = 4,224 bytes. A SourceDeviceId longer than the margin allows can push
/// a full-size frame over it.
/// </summary>
[MessagePackObject]
public sealed class RelayedMicMessage
{
    /// <summary>Bound on a relayed mic frame: a mic payload plus the source-id header.</summary>
    public const int MaxPayloadBytes = MicStateMessage.MaxMicPayloadBytes + 128;
    [Key(0)] public string SourceDeviceId { get; set; } = "";
    [Key(1)] public byte[] OpusData { get; set; } = Array.Empty<byte>();
    [Key(2)] public int SampleRate { get; set; }
    [Key(3)] public int Channels { get; set; }
    [Key(4)] public int FrameSize { get; set; }
}

/// <summary>
/// The bound is 262,144 + 128 = 262,272 bytes. The 128-byte margin must cover the serialized
/// SourceDeviceId and framing overhead.
/// </summary>
[MessagePackObject]
public sealed class RelayedCameraMessage
{
    /// <summary>Bound on a relayed camera frame: a JPEG frame plus the source-id header.</summary>
    public const int MaxPayloadBytes = CameraFrameMessage.MaxJpegBytes + 128;
    [Key(0)] public string SourceDeviceId { get; set; } = "";
    [Key(1)] public byte[] Jpeg { get; set; } = Array.Empty<byte>();
}

[MessagePackObject]
public sealed class RosterEntry
{
    [Key(0)] public string DeviceId { get; set; } = "";
    [Key(1)] public string? Name { get; set; }
    [Key(2)] public bool MutedForAll { get; set; }
    [Key(3)] public bool CameraOn { get; set; }
}

[MessagePackObject]
public sealed class MeetingRosterMessage
{
    /// <summary>Bound on one roster frame.</summary>
    public const int MaxPayloadBytes = 4 * 1024;

    /// <summary>Most entries one roster frame may carry.</summary>
    public const int MaxEntries = 16;

    /// <summary>
    /// With 16 entries in a 4,096-byte frame, each entry averages 256 bytes for its id, name and
    /// flags.
    /// </summary>
    [Key(0)] public RosterEntry[] Entries { get; set; } = Array.Empty<RosterEntry>();
}

[MessagePackObject]
public sealed class ModerationMessage
{
    /// <summary>Bound on one whole-call mute/unmute request.</summary>
    public const int MaxPayloadBytes = 256;

    [Key(0)] public string TargetDeviceId { get; set; } = "";
    [Key(1)] public bool MutedForAll { get; set; }
}

[MessagePackObject]
public sealed class MeetingViewMessage
{
    /// <summary>Bound on one whole-room camera-intent update.</summary>
    public const int MaxPayloadBytes = 64;

    [Key(0)] public bool CamerasWanted { get; set; }
}
