using MessagePack;
using System;
using System.Buffers;

namespace BelneTor.Core.Protocol;
/// <summary>
/// A frame is a 5-byte header (one type byte, then a 4-byte payload length) followed by the
/// MessagePack payload.
/// </summary>
public static class PacketSerializer
{
    /// <summary>
    /// Untrusted-data mode limits nesting depth and uses collision-resistant hashing when
    /// deserializing, because payloads arrive from peers.
    /// </summary>
    static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// The default ceiling a frame may declare (16 MiB).
    /// </summary>
    public const int DefaultMaxPayloadBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Absolute ceiling for every frame the header decoder accepts, in bytes. A larger length
    /// prefix is rejected before a receive buffer is allocated for the payload.
    /// </summary>
    public const int AbsoluteMaxPayloadBytes = 16 * 1024 * 1024; // 16 MB

    /// <summary>
    /// Serialize and ReadHeader both hard-code the offsets 0, 1 and 5, so changing this value alone
    /// breaks framing.
    /// </summary>
    public const int HeaderSize = 5;
    
    /// <summary>
    /// ReadHeader rejects any payload above AbsoluteMaxPayloadBytes, so a message must serialize
    /// within 16 MiB to be readable.
    /// </summary>
    public static byte[] Serialize<T>(MessageType type, T message)
    {
        // The payload is serialized first, because its length sizes the packet and fills the
        // header.
        var payload = MessagePackSerializer.Serialize(message, Options);
        
        var packet = new byte[HeaderSize + payload.Length];
        packet[0] = (byte)type;
        // The length goes in the host's byte order through BitConverter, which is little-endian on
        // common hardware, and ReadHeader reads it back the same way. For example, a 300-byte
        // payload gives length bytes 2C 01 00 00 and a 305-byte packet. The four-byte span always
        // holds an int, so TryWriteBytes always returns true here.
        BitConverter.TryWriteBytes(packet.AsSpan(1, 4), payload.Length);
        payload.CopyTo(packet, HeaderSize);
        
        return packet;
    }
    
    /// <summary>
    /// Takes the payload alone, without the header; malformed input throws
    /// MessagePackSerializationException.
    /// </summary>
    public static T Deserialize<T>(byte[] payload)
    {
        return MessagePackSerializer.Deserialize<T>(payload, Options);
    }
    
    /// <summary>
    /// Only the first five bytes are read, so a longer span is accepted.
    /// </summary>
    public static (MessageType Type, int PayloadLength) ReadHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < HeaderSize)
            throw new ArgumentException("Header must be at least 5 bytes.");
            
        // Any byte casts to MessageType, including values with no defined member, so callers must
        // handle unknown types.
        var type = (MessageType)header[0];
        var length = BitConverter.ToInt32(header.Slice(1, 4));
        
        // Rejects negative lengths, which come from a set top bit, and anything above 16 MiB.
        // Exactly 16,777,216 is accepted, and zero is allowed for an empty payload.
        if (length < 0 || length > AbsoluteMaxPayloadBytes)
            throw new InvalidOperationException($"Invalid payload length: {length}");
            
        return (type, length);
    }
}

/// <summary>
/// Size ceilings for a screen frame.
/// </summary>
public static class ScreenFrameLimits
{
    /// <summary>Longest edge (px) a screen frame may carry.</summary>
    public const int MaxDimension = 7680;

    /// <summary>Maximum total pixels (~33.2 MP ≈ 8K) a screen frame may carry.</summary>
    public const int MaxPixels = 33_177_600;

    /// <summary>True when <c>width</c>x<c>height</c> is suitable as a screen-frame geometry.</summary>
    public static bool IsValidSize(int width, int height) =>
        width > 0 && height > 0 &&
        width <= MaxDimension && height <= MaxDimension &&
        (long)width * height <= MaxPixels;
}

/// <summary>
/// Sent by a freshly connected client so the relay can assign it a device id.
/// <see cref="PreferredId"/> lets a client ask to keep the same id across launches.
/// </summary>
[MessagePackObject]
public sealed class DeviceRegistrationRequest
{
    /// <summary>
    /// Wire-protocol version this client speaks.
    /// </summary>
    [Key(0)] public int ProtocolVersion { get; set; } = 2;

    /// <summary>
    /// The caller's remembered device id, if any.
    /// </summary>
    [Key(1)] public string? PreferredId { get; set; }

    /// <summary>
    /// The caller-held enrollment secret. Empty when the caller has no secret.
    /// </summary>
    [Key(2)] public byte[] DeviceSecret { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Response to <see cref="DeviceRegistrationRequest"/>.
/// </summary>
[MessagePackObject]
public sealed class DeviceRegistrationResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string DeviceId { get; set; } = string.Empty;
    [Key(2)] public string? Error { get; set; }

    /// <summary>
    /// True when the registration succeeded but the relay ignored
    /// <see cref="DeviceRegistrationRequest.PreferredId"/>, so the caller received a new id.
    /// </summary>
    [Key(3)] public bool PreferredIdRejected { get; set; }

    /// <summary>
    /// The relay's observation of the caller's address.
    /// </summary>
    [Key(4)] public string? ObservedAddress { get; set; }

    /// <summary>
    /// True when the relay can splice two devices.
    /// </summary>
    [Key(5)] public bool RelayAvailable { get; set; }

    /// <summary>
    /// The wire-protocol version the relay speaks.
    /// </summary>
    [Key(6)] public int ProtocolVersion { get; set; } = 2;
}

/// <summary>
/// Where a device believes it can be reached.
/// </summary>
[MessagePackObject]
public sealed class EndpointAdvertisement
{
    /// <summary>Every IP address the device is reachable at on its own networks.</summary>
    [Key(0)] public List<string> LanAddresses { get; set; } = new();

    /// <summary>
    /// The TCP port the device's listener is bound to.
    /// </summary>
    [Key(1)] public int ListenPort { get; set; }

    /// <summary>
    /// The public port mapped onto this listener. Zero means none.
    /// </summary>
    [Key(2)] public int MappedPublicPort { get; set; }
}

/// <summary>One way of reaching a peer, offered to a client for trial.</summary>
[MessagePackObject]
public sealed class PeerCandidate
{
    /// <summary>
    /// The other side's address, carried as a plain string; validate before dialling.
    /// </summary>
    [Key(1)] public string Address { get; set; } = string.Empty;

    [Key(2)] public int Port { get; set; }

    /// <summary>
    /// Kind is key 0 even though it is declared last. Key numbers, not member order, set each
    /// field's array position on the wire, so renumbering breaks peers.
    /// </summary>
    [Key(0)] public PeerCandidateKind Kind { get; set; }
}

/// <summary>
/// A relay session's tunnel credentials.
/// </summary>
[MessagePackObject]
public sealed class RelayTicketMessage
{
    /// <summary>A UUID string; validate it is a UUID before trusting it.</summary>
    [Key(0)] public string SessionId { get; set; } = string.Empty;

    /// <summary>The relay address to connect to.</summary>
    [Key(1)] public string Url { get; set; } = string.Empty;

    /// <summary>The tunnel token for this session.</summary>
    [Key(2)] public byte[] Token { get; set; } = Array.Empty<byte>();

    /// <summary>How long the ticket stays usable.</summary>
    [Key(3)] public int ExpiresInSeconds { get; set; }

    /// <summary>Which end of the stream this session plays.</summary>
    [Key(4)] public RelayRole Role { get; set; }
}

/// <summary>
/// The peer-endpoint exchange, carried over the authenticated control path.
/// </summary>
[MessagePackObject]
public sealed class PeerRouteMessage
{
    /// <summary>A UUID string; validate it is a UUID before trusting it.</summary>
    [Key(0)] public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// The pair's session key. Distinct from SessionId.
    /// </summary>
    [Key(1)] public byte[] SessionKey { get; set; } = Array.Empty<byte>();

    /// <summary>The peer's certificate fingerprint, if any.</summary>
    [Key(2)] public byte[]? CertificateSha256 { get; set; }

    /// <summary>The peer's candidate set.</summary>
    [Key(3)] public List<PeerCandidate> Candidates { get; set; } = new();

    /// <summary>The relay ticket, or null when none is offered.</summary>
    [Key(4)] public RelayTicketMessage? Relay { get; set; }

    /// <summary>True when both sides share a network.</summary>
    [Key(5)] public bool SameNetwork { get; set; }
}
