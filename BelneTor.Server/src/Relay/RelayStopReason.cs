namespace BelneTor.Server.Relay;

/// <summary>
/// Why a relayed session stopped.
/// </summary>
public enum RelayStopReason
{
    /// <summary>
    /// PeerClosed is the zero value, so an unset reason reads as PeerClosed.
    /// </summary>
    PeerClosed,
    PeerDisconnected,
    PeerTimeout,
    ProtocolViolation,
    MessageTooBig,
    TextFrame,
    IdleTimeout,
    SessionEnded,
    ServerShutdown,
    RelayFull,
}
