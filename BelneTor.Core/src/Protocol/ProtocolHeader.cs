/*
 * Byte-sized codes that travel on the wire: message types grouped into numeric blocks per feature,
 * plus permission flags, mouse actions, peer candidate kinds and presenter actions. The blocks
 * cover registration, connection setup, screen, input, clipboard, files, audio, camera and
 * meetings. Every enum here is backed by byte, so each value fits in one byte.
 */
namespace BelneTor.Core.Protocol;

public enum MessageType : byte
{
    Register = 1,
    RegisterResponse = 2,

    ConnectRequest = 10,
    ConnectRequestForward = 11,
    ConnectResponse = 12,
    ConnectResponseForward = 13,
    PeerInfo = 14,

    Heartbeat = 20,
    Disconnect = 30,

    ScreenUpdate = 102,
    ScreenRefreshRequest = 103,

    MouseEvent = 110,
    KeyboardEvent = 111,
    SessionJoin = 114,
    ChatMessage = 115,

    ClipboardData = 120,
    ClipboardImage = 121,

    FileTransferRequest = 130,
    FileTransferData = 131,
    FileTransferComplete = 132,
    FileTransferResponse = 133,

    AudioData = 140,
    MicAudio = 141,
    MicState = 142,
    MicRelay = 143,

    Ping = 150,
    Pong = 151,

    CameraFrame = 160,
    CameraState = 161,
    CameraRelay = 162,

    PeerProfile = 170,
    Presenter = 171,
    MeetingRoster = 172,
    Moderation = 173,
    MeetingView = 174,

    SessionEnd = 200
}

/// <summary>
/// Flags combine with OR; All sets the six defined bits, 1+2+4+8+16+32 = 63, leaving the two high
/// bits unused.
/// </summary>
[Flags]
public enum ConnectionPermissions : byte
{
    None = 0,
    ViewScreen = 1,
    MouseControl = 2,
    KeyboardControl = 4,
    Clipboard = 8,
    FileTransfer = 16,
    Audio = 32,
    All = ViewScreen | MouseControl | KeyboardControl | Clipboard | FileTransfer | Audio
}

public enum MouseAction : byte
{
    Move = 0,
    LeftDown = 1,
    LeftUp = 2,
    RightDown = 3,
    RightUp = 4,
    MiddleDown = 5,
    MiddleUp = 6,
    Scroll = 7
}

public enum PeerCandidateKind : byte
{
    Lan = 0,
    Public = 1
}

/// <summary>
/// Values start at 1, so a zero byte matches no action.
/// </summary>
public enum PresenterAction : byte
{
    Offer = 1,
    Accept = 2,
    Decline = 3,
    Stop = 4,
    Changed = 5,
}
