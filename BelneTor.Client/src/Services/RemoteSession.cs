using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using MessagePack;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Input;
using BelneTor.Network;

namespace BelneTor.Client.Services;

/// <summary>
/// Represents an active remote (or host) session with a connected peer.
/// Handles bidirectional input/screen stream messages.
/// </summary>
public sealed class RemoteSession : IAsyncDisposable
{
    /// <summary>
    /// UntrustedData hardens MessagePack deserialization of peer-supplied bytes, for example by
    /// limiting object nesting depth.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOptions = MessagePackSerializerOptions.Standard
        .WithSecurity(MessagePackSecurity.UntrustedData);
    private readonly StreamConnection _connection;
    private readonly CancellationTokenSource _cts = new();
    private readonly IInputSimulator _inputSimulator;
    private readonly bool _isHost;
    private Task? _receiveTask;
    /// <summary>
    /// Mouse input maps onto this area until the caller sets the real one.
    /// </summary>
    private volatile ScreenArea _screen = new(0, 0, 1920, 1080);

    // Receive-direction filters for the reverse screen share. Only while reverse
    // sharing is allowed (ReverseScreen) does the host parse video from its peer,
    // and does the viewer act on the peer's refresh requests.
    // A short, refreshable window instead of a forever flag: revoking the
    // setting lets the window lapse so video parsing stops,
    // while an in-flight legitimate clip still drains and plays.
    private const int ReverseScreenDrainMs = 5000;
    private long _reverseScreenUntil;
    /// <summary>
    /// Environment.TickCount64 is monotonic, so a changed system clock cannot move this window.
    /// </summary>
    private bool ReverseScreenReadable =>
        Environment.TickCount64 <= Volatile.Read(ref _reverseScreenUntil);

    /// <summary>Grant/revoke reverse screen reception (duration-limited grant).</summary>
    /// <remarks>
    /// Uses a <b>monotonic tick</b>, not <see cref="DateTime.UtcNow"/>:
    /// the wall clock is user-settable, so a system-time
    /// rollback would re-enable a revoked reverse video grant.
    /// </remarks>
    public bool ReverseScreen
    {
        // Reads true only for an open-ended grant (long.MaxValue). During the drain window after a
        // revoke it already reads false, while ReverseScreenReadable still reads true.
        get => Volatile.Read(ref _reverseScreenUntil) == long.MaxValue;
        // A revoke stores an expiry instead of zero. For example, a revoke at tick 100000 keeps
        // reads allowed until tick 105000. A grant stores long.MaxValue, which the tick comparison
        // can never pass.
        set => Volatile.Write(ref _reverseScreenUntil,
            value ? long.MaxValue : Environment.TickCount64 + ReverseScreenDrainMs);
    }

    /// <summary>
    /// Confirmed-access lock. Unlike the viewing-only Permissions, this completely
    /// suspends remote input: when set, the host's receive loop ignores remote mouse
    /// and keyboard input; capture/receive and other features keep running.
    /// </summary>
    public bool InputSuspended
    {
        get => _inputSuspended;
        set => _inputSuspended = value;
    }
    public string SessionId { get; }
    public string PeerId { get; }
    public ConnectionPermissions Permissions { get; private set; }
    public bool IsHost => _isHost;

    /// <summary>Underlying connection, used to send session messages not part of RemoteSession</summary>
    public StreamConnection Connection => _connection;
    public RemoteFramebuffer Framebuffer { get; } = new();
    public ScreenArea Screen
    {
        get => _screen;
        // HandleMouse reads _screen without a null check, so null is rejected here.
        set => _screen = value ?? throw new ArgumentNullException(nameof(value));
    }
    public int ScreenWidth => _screen.Width;
    public int ScreenHeight => _screen.Height;

    // Callback for screen updates (client side).
    // Delivered by RemoteFramebuffer all at once after a full group of patches is
    // accumulated (partial-update correctness).
    public event Action<RemoteFramebuffer>? ScreenUpdated;
    public event Action? ScreenRefreshRequested;

    // Callback for received chat messages
    public event Action<ChatMessageData>? ChatReceived;

    // Callback for session disconnect
    public event Action? Disconnected;

    // Callback for explicit disconnect by the remote party (before Disconnected)
    public event Action? Closed;

    // Callback for received clipboard syncs (text only)
    public event Action<ClipboardDataMessage>? ClipboardReceived;

    // Callback for received image clipboard syncs
    public event Action<ClipboardImageMessage>? ClipboardImageReceived;

    // File transfer events
    public event Action<FileTransferRequestMessage>? FileTransferRequested;
    public event Action<FileTransferResponseMessage>? FileTransferResponseReceived;
    public event Action<FileTransferDataMessage>? FileTransferDataReceived;
    public event Action<FileTransferCompleteMessage>? FileTransferCompleteReceived;

    // Audio playback event
    public event Action<AudioDataMessage>? AudioReceived;

    // Latency measurement event
    public event Action<double>? LatencyMeasured;

    // Camera and mic events (bidirectional)
    public event Action<byte[]>? CameraFrameReceived; // received JPEG frame
    public event Action<bool>? CameraStateReceived; // peer toggled camera on/off
    public event Action<AudioDataMessage>? MicAudioReceived; // received Opus audio frame
    public event Action<bool>? MicStateReceived; // peer toggled mic mute

    /// <summary>The other peer announced its display name (once, after connecting).</summary>
    public event Action<string>? PeerProfileReceived;

    /// <summary>Relayed mic from another participant (communicated through the host).</summary>
    public event Action<string, AudioDataMessage>? RelayedMicReceived;

    /// <summary>Relayed camera from another participant's JPEG (communicated through the host).</summary>
    public event Action<string, byte[]>? RelayedCameraReceived;

    /// <summary>
    /// Room state received from the host (participant side). The full set that replaces the previous list.
    /// </summary>
    public event Action<IReadOnlyList<RosterEntry>>? RosterReceived;

    /// <summary>
    /// Moderation instruction received (host side). The flag is true when the target device is muted for all.
    /// </summary>
    public event Action<string, bool>? ModerationReceived;

    /// <summary>
    /// Presenter state received from the peer. The presenter banner and mode UI follow this.
    /// </summary>
    public event Action<PresenterMessage>? PresenterReceived;

    /// <summary>True while the peer has asked to receive relayed participant cameras.</summary>
    public bool WantsRelayedCameras => _wantsRelayedCameras;
    /// <summary>
    /// Volatile because the UI writes this while the receive loop reads it.
    /// </summary>
    private volatile bool _inputSuspended;
    private volatile bool _wantsRelayedCameras;

    // Camera and mic send state (to prevent overlapping sends)
    private int _cameraSendBusy;

    // Mic send/receive queues (the Receive loop is single, so serial transmission is handled in a separate task)
    private readonly Channel<byte[]> _micQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(16)
    {
        FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true
    });

    private int _micPumpStarted;
    private readonly Channel<byte[]> _relayQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(48)
    {
        FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true
    });

    private int _relayPumpStarted;

    // Relay for other participants' cameras (latest-wins at ~10fps per participant)
    private const int RelayCameraIntervalMs = 100;
    private readonly ConcurrentDictionary<string, int> _relayCameraBusy = new();
    private readonly ConcurrentDictionary<string, long> _relayCameraLast = new();

    public RemoteSession(StreamConnection connection, string sessionId, string peerId,
        ConnectionPermissions permissions, bool isHost)
    {
        _connection = connection;
        SessionId = sessionId;
        PeerId = peerId;
        Permissions = permissions;
        _isHost = isHost;
        _inputSimulator = InputSimulatorFactory.Create();
    }

    private int _closedRaised;

    /// <summary>
    /// Raises <see cref="Closed"/> at most once across all close paths, *before* teardown.
    /// </summary>
    private void RaiseClosed()
    {
        // The exchange makes Closed fire once even when the receive loop, EndAsync and
        // DisposeAsync race.
        if (Interlocked.Exchange(ref _closedRaised, 1) == 0)
            Closed?.Invoke();
    }

    /// <summary>Starts the receive loop and the connection-check (ping) timer</summary>
    public void Start()
    {
        _receiveTask = Task.Run(() => ReceiveLoop(_cts.Token));
        // After 2 seconds, then once every 3 seconds, send a ping to measure latency and detect disconnection
        _pingTimer = new Timer(
            state => _ = SendPingAsync(),
            null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The payload cap is applied *while* reading, by message type.
                // Screen-update frames are accepted only where they are legitimate:
                // the viewer always accepts them; the host only
                // while reverse screen share is granted. Ungranted frames are drained (stream
                // sync keeps) and discarded. Small control messages get an explicitly lowered cap.
                var message = await _connection.ReceiveAsync(MaxPayloadFor, ct).ConfigureAwait(false);
                // Null means the stream ended without a Disconnect message.
                if (message == null)
                {
                    // Disconnected always fires before Closed on every path out of the loop.
                    Disconnected?.Invoke();
                    RaiseClosed();
                    break;
                }

                var (type, payload) = message.Value;
                switch (type)
                {
                    case MessageType.ScreenUpdate:
                        // Checks ReverseScreen, not ReverseScreenReadable, so after a revoke the
                        // host still reads frames inside the drain window at the full cap but
                        // discards them here.
                        if (_isHost && !ReverseScreen) break; // unrequested → discard
                        HandleScreenUpdate(payload);
                        break;
                    case MessageType.ScreenRefreshRequest:
                        if (!_isHost && !ReverseScreen) break; // unrequested → discard
                        if (ScreenRefreshRequested != null)
                            ScreenRefreshRequested();
                        break;
                    case MessageType.MouseEvent:
                        // Permissions and the suspend flag are read per message. UpdatePermissions
                        // or InputSuspended therefore takes effect from the next message read.
                        if (_isHost && !_inputSuspended && Permissions.HasFlag(ConnectionPermissions.MouseControl))
                            HandleMouse(payload);
                        break;
                    case MessageType.KeyboardEvent:
                        if (_isHost && !_inputSuspended && Permissions.HasFlag(ConnectionPermissions.KeyboardControl))
                            HandleKeyboard(payload);
                        break;
                    case MessageType.ChatMessage:
                        HandleChat(payload);
                        break;
                    case MessageType.ClipboardData:
                        if (Permissions.HasFlag(ConnectionPermissions.Clipboard))
                            HandleClipboard(payload);
                        break;
                    case MessageType.ClipboardImage:
                        if (Permissions.HasFlag(ConnectionPermissions.Clipboard))
                            HandleClipboardImage(payload);
                        break;
                    case MessageType.FileTransferRequest:
                        if (Permissions.HasFlag(ConnectionPermissions.FileTransfer))
                            HandleFileTransferRequest(payload);
                        else
                            await RejectFileTransferAsync(payload, ct).ConfigureAwait(false);
                        break;
                    case MessageType.FileTransferResponse:
                        HandleFileTransferResponse(payload);
                        break;
                    case MessageType.FileTransferData:
                        if (Permissions.HasFlag(ConnectionPermissions.FileTransfer))
                            HandleFileTransferData(payload);
                        break;
                    case MessageType.FileTransferComplete:
                        HandleFileTransferComplete(payload);
                        break;
                    case MessageType.AudioData:
                        if (Permissions.HasFlag(ConnectionPermissions.Audio))
                            HandleAudio(payload);
                        break;
                    case MessageType.Ping:
                        // Awaited inline, so the pong goes out before the next message is read. A
                        // slow send delays all receive handling.
                        await HandlePingAsync(payload, ct).ConfigureAwait(false);
                        break;
                    case MessageType.Pong:
                        HandlePong(payload);
                        break;
                    case MessageType.MicAudio:
                        HandleMicAudio(payload);
                        break;
                    case MessageType.MicState:
                    {
                        MicStateReceived?.Invoke(MessagePackSerializer
                            .Deserialize<MicStateMessage>(payload, MsgPackOptions, default).Enabled);
                        break;
                    }
                    case MessageType.MicRelay:
                        if (!_isHost) HandleRelayedMic(payload); // ignore forgeries arriving at the host
                        break;
                    case MessageType.PeerProfile:
                        if (!_isHost) HandlePeerProfile(payload); // ignore forgeries arriving at the host
                        break;
                    case MessageType.MeetingRoster:
                        if (!_isHost) HandleRoster(payload); // room state arrives only from the host
                        break;
                    case MessageType.CameraRelay:
                        if (!_isHost) HandleRelayedCamera(payload); // ignore forgeries arriving at the host
                        break;
                    case MessageType.Moderation:
                        if (_isHost) HandleModeration(payload); // accepted only on the host side
                        break;
                    case MessageType.MeetingView:
                        if (_isHost) // the peer is viewing: switch relayed camera sending on/off for them
                        {
                            var mv = MessagePackSerializer.Deserialize<MeetingViewMessage>(payload, MsgPackOptions);
                            _wantsRelayedCameras = mv.CamerasWanted;
                        }

                        break;
                    case MessageType.Presenter:
                        HandlePresenter(payload);
                        break;
                    case MessageType.Disconnect:
                        Disconnected?.Invoke();
                        RaiseClosed();
                        // Returns without disposing the connection; DisposeAsync owns that.
                        return; // Stop the loop and leave the connection in place
                    case MessageType.CameraFrame:
                        HandleCameraFrame(payload);
                        break;
                    case MessageType.CameraState:
                        HandleCameraState(payload);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Assumes cancellation (connection close/abort) — graceful end
                break;
            }
            catch (Exception)
            {
                // Anything else (framing violation, decode error, broken stream)
                // → treat as a disconnect.
                Disconnected?.Invoke();
                // Any exception ends the session, including one thrown by an event subscriber,
                // because every handler and event runs inside this try.
                RaiseClosed();
                break;
            }
        }
    }

    /// <summary>
    /// Upper bound on a receive payload <b>by message type</b>. A 16 MiB generic cap allowed an authenticated
    /// peer to abort the read loop with small chat/control frames that declared MiB-scale payloads.
    /// Messages without an explicit entry keep the generic cap.
    /// <para>
    /// The reverse screen share direction is honored
    /// only while being granted. The host raises its ScreenUpdate cap and the viewer its
    /// ScreenRefreshRequest cap only while the reverse-share window is open; otherwise the cap is
    /// zero, the messages are drained, discarded, and the loop continues (stream sync keeps).
    /// </para></summary>
    private int MaxPayloadFor(MessageType type) => type switch
    {
        // Screen updates: the viewer accepts them unconditionally; the host only inside the
        // time-boxed reverse-share window (ReverseScreenReadable) — not merely while the flag is set.
        MessageType.ScreenUpdate => (!_isHost || ReverseScreenReadable)
            ? ScreenUpdateMessage.MaxPayloadBytes : 0,
        // ScreenRefreshRequest is a tiny nudge: the host always accepts it; the viewer only inside
        // the reverse-share window.
        MessageType.ScreenRefreshRequest => (_isHost || ReverseScreenReadable) ? 16 : 0,
        MessageType.PeerProfile => PeerProfileMessage.MaxPayloadBytes, // name only
        MessageType.Presenter => PresenterMessage.MaxPayloadBytes,  // PresenterMessage includes the presenter's name
        MessageType.MeetingRoster => MeetingRosterMessage.MaxPayloadBytes, // up to 16 entries × (64 name + ID + state)
        MessageType.Moderation => ModerationMessage.MaxPayloadBytes, // device ID only
        MessageType.CameraRelay => RelayedCameraMessage.MaxPayloadBytes,
        MessageType.MeetingView => MeetingViewMessage.MaxPayloadBytes, // a single flag (discarded for non-consenting peers but capped first)
        MessageType.ChatMessage => ChatMessageData.MaxPayloadBytes, // caps chat at 4000 characters; small even with margin
        MessageType.ClipboardImage => ClipboardImageMessage.MaxPayloadBytes,
        // RelayedMic = DeviceId + AudioDataMessage fields + MessagePack headers (a small constant).
        MessageType.MicRelay => RelayedMicMessage.MaxPayloadBytes,
        _ => PacketSerializer.DefaultMaxPayloadBytes
    };

    // ============================================================
    // Receive processors (client side)
    // ============================================================

    private void HandleScreenUpdate(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<ScreenUpdateMessage>(payload, MsgPackOptions);

        if (!Framebuffer.Apply(msg))
        {
            // A patch against a frame we never saw, or a size mismatch — this
            // viewer is (or just became) desynced. Nudge the host for a full
            // refresh right away, at most once every 2 seconds.
            var now = Environment.TickCount64;
            // At most one refresh request per 2 seconds. A failure at tick 10000 sends one, at
            // 11500 none, and at 12001 another.
            if (now - _lastRefreshRequest > 2000)
            {
                _lastRefreshRequest = now;
                // Fire-and-forget. It must not await here, because it would stall the receive loop
                // behind a send.
                _ = RequestScreenRefreshQuietlyAsync();
            }
            return;
        }

        // The event fires only on the last patch message of a group
        if (msg.EndOfUpdate)
            ScreenUpdated?.Invoke(Framebuffer);
    }

    /// <summary>
    /// Touched only from the receive loop, so it needs no synchronization.
    /// </summary>
    private long _lastRefreshRequest;

    /// <summary>Best-effort refresh request; a failed send is ignored.</summary>
    private async Task RequestScreenRefreshQuietlyAsync()
    {
        try
        {
            // MessageType.ScreenRefreshRequest — asks the host for a full frame.
            await _connection.SendAsync(MessageType.ScreenRefreshRequest, [], _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e)
            when (e is OperationCanceledException or IOException or ObjectDisposedException
                      or InvalidOperationException)
        {
            // Session ending — no refresh is fine.
        }
    }

    private void HandleMouse(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<MouseEventMessage>(payload, MsgPackOptions);
        _inputSimulator.SimulateMouse(msg, _screen);
        // Fires only after the simulator returns, so a throwing simulation does not count as
        // activity.
        RemoteMouseApplied?.Invoke();
    }

    private void HandleKeyboard(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<KeyboardEventMessage>(payload, MsgPackOptions);
        _inputSimulator.SimulateKeyboard(msg);
    }

    private void HandleChat(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<ChatMessageData>(payload, MsgPackOptions);

        // Input validation: a null text becomes empty, and text over the 4000-character cap is truncated
        msg.Text ??= "";
        // Truncation counts UTF-16 code units, matching the limit SendChatAsync applies before
        // sending.
        if (msg.Text.Length > ChatMessageData.MaxTextLength)
            msg.Text = msg.Text[..ChatMessageData.MaxTextLength];

        ChatReceived?.Invoke(msg);
    }

    private void HandleClipboard(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<ClipboardDataMessage>(payload, MsgPackOptions);
        ClipboardReceived?.Invoke(msg);
    }

    private void HandleClipboardImage(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<ClipboardImageMessage>(payload, MsgPackOptions);
        if (msg.IsValid()) ClipboardImageReceived?.Invoke(msg);
    }

    private void HandleFileTransferRequest(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<FileTransferRequestMessage>(payload, MsgPackOptions);
        FileTransferRequested?.Invoke(msg);
    }

    private async Task RejectFileTransferAsync(byte[] payload, CancellationToken ct)
    {
        var msg = MessagePackSerializer.Deserialize<FileTransferRequestMessage>(payload, MsgPackOptions);
        // An empty TransferId, or one over 64 characters, gets no reply, so the peer cannot make
        // this side echo arbitrary strings.
        if (string.IsNullOrEmpty(msg.TransferId) || msg.TransferId.Length > 64) return;
        var resp = new FileTransferResponseMessage { TransferId = msg.TransferId, Accepted = false };
        await _connection.SendAsync(MessageType.FileTransferResponse,
            MessagePackSerializer.Serialize(resp, MsgPackOptions), ct).ConfigureAwait(false);
        // No state is added on this client, so there is nothing to clean up
    }

    private void HandleFileTransferResponse(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<FileTransferResponseMessage>(payload, MsgPackOptions);
        FileTransferResponseReceived?.Invoke(msg);
    }

    private void HandleFileTransferData(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<FileTransferDataMessage>(payload, MsgPackOptions);
        FileTransferDataReceived?.Invoke(msg);
    }

    private void HandleFileTransferComplete(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<FileTransferCompleteMessage>(payload, MsgPackOptions);
        FileTransferCompleteReceived?.Invoke(msg);
    }

    private void HandleAudio(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<AudioDataMessage>(payload, MsgPackOptions);
        AudioReceived?.Invoke(msg);
    }

    private void HandleCameraFrame(byte[] payload)
    {
        // Rejects the frame by raw size before deserializing: a 262144-byte JPEG plus 64 bytes for
        // the message overhead.
        if (payload.Length > CameraFrameMessage.MaxJpegBytes + 64) return;
        var msg = MessagePackSerializer.Deserialize<CameraFrameMessage>(payload, MsgPackOptions);
        var jpeg = msg.Jpeg;
        // FF D8 is the JPEG start-of-image marker. The minimum length of 4 keeps both index reads
        // in range.
        if (jpeg is null || jpeg.Length is < 4 or > CameraFrameMessage.MaxJpegBytes || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return;
        CameraFrameReceived?.Invoke(jpeg);
    }

    private void HandleCameraState(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<CameraStateMessage>(payload, MsgPackOptions);
        CameraStateReceived?.Invoke(msg.Enabled);
    }

    /// <summary>
    /// Non-blocking send of a camera JPEG. Skipped if the previous send hasn't finished.
    /// The send itself is asynchronous so a backlog doesn't build up on the caller's side.
    /// Intended to be called from the capture timer.
    /// </summary>
    public void TrySendCameraFrame(byte[] jpeg)
    {
        // Exchange returns the previous value, and 1 means a send is still running. The new frame
        // is dropped, not queued, so the caller never waits.
        if (Interlocked.Exchange(ref _cameraSendBusy, 1) == 1) return;
        _ = SendCameraFrameCoreAsync(jpeg);
    }

    private async Task SendCameraFrameCoreAsync(byte[] jpeg)
    {
        try
        {
            var payload = MessagePackSerializer.Serialize(
                new CameraFrameMessage { Jpeg = jpeg, Timestamp = Environment.TickCount64 }, MsgPackOptions);
            await _connection.SendAsync(MessageType.CameraFrame, payload, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException
                                      or InvalidOperationException)
        {
        }
        finally
        {
            // Cleared in finally, so even an exception that is not caught above lets the next
            // frame through.
            Volatile.Write(ref _cameraSendBusy, 0);
        }
    }

    private void HandleMicAudio(byte[] payload)
    {
        // 4096 bytes before deserializing; RelayedMic's 4224 cap allows this plus 128 bytes for
        // the source ID.
        if (payload.Length > MicStateMessage.MaxMicPayloadBytes) return;
        var msg = MessagePackSerializer.Deserialize<AudioDataMessage>(payload, MsgPackOptions);
        MicAudioReceived?.Invoke(msg);
    }

    /// <summary>Enqueue a mic frame for transmission (transmitted serially by the pump task, latest-wins when the queue fills up). Fire-and-forget.</summary>
    public void QueueMicAudio(AudioDataMessage frame)
    {
        // Serialization runs on the caller's thread. With DropOldest, TryWrite does not block: the
        // 17th pending frame pushes out the oldest.
        _micQueue.Writer.TryWrite(MessagePackSerializer.Serialize(frame, MsgPackOptions));
        // The flag is never reset, so the pump starts at most once per session, on the first
        // queued frame.
        if (Interlocked.Exchange(ref _micPumpStarted, 1) == 0)
            _ = PumpMicAsync();
    }

    private async Task PumpMicAsync()
    {
        try
        {
            // A single reader awaits each SendAsync before the next, which keeps mic frames
            // ordered and never overlapping.
            await foreach (var payload in _micQueue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                await _connection.SendAsync(MessageType.MicAudio, payload, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException
                                      or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Handle the other peer's display name (sanitized before it is given to the UI,
    /// so that injection such as RTL overrides, newlines and NULs is rejected here).
    /// </summary>
    private void HandlePeerProfile(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<PeerProfileMessage>(payload, MsgPackOptions);
        // A name that sanitizes to empty is dropped and the event does not fire.
        var safe = DisplayNameSanitizer.Sanitize(msg.DisplayName);
        if (safe.Length > 0) PeerProfileReceived?.Invoke(safe);
    }

    private void HandlePresenter(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<PresenterMessage>(payload, MsgPackOptions);
        // Only the kinds that may come from this peer are accepted; anything else is ignored.
        // Announcements arriving at the host are treated as invalid (tampering is ineffective).
        var sane = _isHost
            ? msg.Action is PresenterAction.Accept or PresenterAction.Decline or PresenterAction.Stop
            : msg.Action is PresenterAction.Offer or PresenterAction.Stop or PresenterAction.Changed;
        if (!sane) return;

        // Announcement sanitization before exposing the presenter's identifier and name to the UI.
        if (msg.Action == PresenterAction.Changed)
        {
            // A null device ID is let through on Changed; a non-null one must be a device number
            // or the whole message is dropped.
            if (msg.PresenterDeviceId != null && !IsDeviceNumber(msg.PresenterDeviceId)) return;
            msg.PresenterName = DisplayNameSanitizer.Sanitize(msg.PresenterName);
        }
        else
        {
            // Other kinds: the identifier/name are unused, so blank them to leave no injectable path.
            msg.PresenterDeviceId = null;
            msg.PresenterName = null;
        }

        PresenterReceived?.Invoke(msg);
    }

    /// <summary>A device-number format (1–16 alphanumeric characters).</summary>
    private static bool IsDeviceNumber(string id) =>
        id != null && id.Length is >= 1 and <= 16 && id.All(char.IsAsciiLetterOrDigit);

    private void HandleRelayedMic(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<RelayedMicMessage>(payload, MsgPackOptions);
        // A null audio buffer or a malformed source ID drops the frame.
        if (!IsDeviceNumber(msg.SourceDeviceId) || msg.OpusData == null) return;
        RelayedMicReceived?.Invoke(msg.SourceDeviceId, new AudioDataMessage
        {
            OpusData = msg.OpusData, SampleRate = msg.SampleRate, Channels = msg.Channels, FrameSize = msg.FrameSize
        });
    }

    /// <summary>
    /// Room state handling (participant side). Each entry is validated and its name sanitized.
    /// </summary>
    private void HandleRoster(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<MeetingRosterMessage>(payload, MsgPackOptions);
        // The 16-entry limit matches the 4096-byte MeetingRoster cap.
        if (msg.Entries == null || msg.Entries.Length > MeetingRosterMessage.MaxEntries) return;
        var list = new List<RosterEntry>(msg.Entries.Length);
        foreach (var e in msg.Entries)
        {
            // One bad or duplicate entry discards the whole roster, so the UI never shows a
            // partial list. The Any scan is quadratic but bounded by the 16-entry check above. An
            // empty array passes and clears the list.
            if (e == null || !IsDeviceNumber(e.DeviceId) || list.Any(x => x.DeviceId == e.DeviceId))
                return; // Malformed/duplicated = total discard (prevents partial injection)
            list.Add(new RosterEntry
            {
                DeviceId = e.DeviceId,
                Name = DisplayNameSanitizer.Sanitize(e.Name),
                MutedForAll = e.MutedForAll,
                CameraOn = e.CameraOn
            });
        }

        RosterReceived?.Invoke(list);
    }

    private void HandleRelayedCamera(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<RelayedCameraMessage>(payload, MsgPackOptions);
        var jpeg = msg.Jpeg;
        if (!IsDeviceNumber(msg.SourceDeviceId)
            || jpeg is null || jpeg.Length is < 4 or > CameraFrameMessage.MaxJpegBytes || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return;
        RelayedCameraReceived?.Invoke(msg.SourceDeviceId, jpeg);
    }

    /// <summary>Send a participant's camera JPEG to the peer as a relay (per-participant latest-wins at ~10fps, overlap prevention).</summary>
    public void TrySendRelayedCamera(string sourceDeviceId, byte[] jpeg)
    {
        // Set only by a MeetingView message from the peer; until one arrives nothing is relayed.
        if (!_wantsRelayedCameras) return;
        var now = Environment.TickCount64;
        // Rate limit per source. Frames offered at 0, 60 and 120 ms send only the first and the
        // third.
        if (_relayCameraLast.TryGetValue(sourceDeviceId, out var last) && now - last < RelayCameraIntervalMs)
            return;
        // Returns 1 only when no entry existed or the slot was 0 (idle). A call made while a send
        // is in flight stores 2 and returns, so at most one send per source is ever outstanding.
        if (_relayCameraBusy.AddOrUpdate(sourceDeviceId, 1, (_, busy) => busy == 0 ? 1 : 2) != 1)
            return;
        // The timestamp is stored only after winning the busy slot, so a dropped attempt does not
        // push back the next allowed send.
        _relayCameraLast[sourceDeviceId] = now;
        _ = SendRelayedCameraCoreAsync(sourceDeviceId, jpeg);
    }

    /// <summary>Notify the host that this side has started/stopped viewing (grants or withdraws permission to send relayed cameras).</summary>
    public async Task SendMeetingViewAsync(bool camerasWanted, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(new MeetingViewMessage { CamerasWanted = camerasWanted },
            MsgPackOptions);
        await _connection.SendAsync(MessageType.MeetingView, payload, ct).ConfigureAwait(false);
    }

    private async Task SendRelayedCameraCoreAsync(string sourceDeviceId, byte[] jpeg)
    {
        try
        {
            var payload = MessagePackSerializer.Serialize(
                new RelayedCameraMessage { SourceDeviceId = sourceDeviceId, Jpeg = jpeg }, MsgPackOptions);
            await _connection.SendAsync(MessageType.CameraRelay, payload, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException
                                      or InvalidOperationException)
        {
        }
        finally
        {
            // Reset in finally so a failed send cannot block this source for the rest of the
            // session.
            _relayCameraBusy[sourceDeviceId] = 0;
        }
    }

    private void HandleModeration(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<ModerationMessage>(payload, MsgPackOptions);
        if (!IsDeviceNumber(msg.TargetDeviceId)) return;
        ModerationReceived?.Invoke(msg.TargetDeviceId, msg.MutedForAll);
    }

    /// <summary>Enqueue a relay frame for transmission (source tagging + sent serially).</summary>
    public void QueueRelayedMic(string sourceDeviceId, AudioDataMessage frame)
    {
        _relayQueue.Writer.TryWrite(MessagePackSerializer.Serialize(
            new RelayedMicMessage
            {
                SourceDeviceId = sourceDeviceId, OpusData = frame.OpusData, SampleRate = frame.SampleRate,
                Channels = frame.Channels, FrameSize = frame.FrameSize
            }, MsgPackOptions));
        if (Interlocked.Exchange(ref _relayPumpStarted, 1) == 0)
            _ = PumpRelayAsync();
    }

    private async Task PumpRelayAsync()
    {
        try
        {
            // Same single-reader pump as the mic. The queue holds 48 frames because several
            // participants share it.
            await foreach (var payload in _relayQueue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                await _connection.SendAsync(MessageType.MicRelay, payload, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException
                                      or InvalidOperationException)
        {
        }
    }

    /// <summary>Send the room state to the peer (host side).</summary>
    public async Task SendRosterAsync(IReadOnlyList<RosterEntry> entries, CancellationToken ct = default)
    {
        // Entries are copied as given. The receiving side rejects more than 16, malformed IDs and
        // duplicates.
        var msg = new MeetingRosterMessage { Entries = entries.ToArray() };
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.MeetingRoster, payload, ct).ConfigureAwait(false);
    }

    /// <summary>Send a moderation instruction for a specific participant to the peer.</summary>
    public async Task SendModerationAsync(string targetDeviceId, bool mutedForAll, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(
            new ModerationMessage { TargetDeviceId = targetDeviceId, MutedForAll = mutedForAll }, MsgPackOptions);
        await _connection.SendAsync(MessageType.Moderation, payload, ct).ConfigureAwait(false);
    }

    public async Task SendPeerProfileAsync(string displayName, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(
            new PeerProfileMessage { DisplayName = displayName }, MsgPackOptions);
        await _connection.SendAsync(MessageType.PeerProfile, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a presenter state message (host ↔ participant alike).
    /// </summary>
    public async Task SendPresenterAsync(PresenterMessage message, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(message, MsgPackOptions);
        await _connection.SendAsync(MessageType.Presenter, payload, ct).ConfigureAwait(false);
    }

    public async Task SendMicStateAsync(bool enabled, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(new MicStateMessage { Enabled = enabled }, MsgPackOptions);
        await _connection.SendAsync(MessageType.MicState, payload, ct).ConfigureAwait(false);
    }

    // ============================================================
    // Send methods (client side)
    // ============================================================

    // Notify the peer of the camera's on/off state
    public async Task SendCameraStateAsync(bool enabled, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(new CameraStateMessage { Enabled = enabled }, MsgPackOptions);
        await _connection.SendAsync(MessageType.CameraState, payload, ct).ConfigureAwait(false);
    }

    // Clipboard sync (text only)
    public async Task SendClipboardAsync(string text, string senderDeviceId, CancellationToken ct = default)
    {
        var msg = new ClipboardDataMessage
        {
            Text = text, SenderDeviceId = senderDeviceId, TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.ClipboardData, payload, ct).ConfigureAwait(false);
    }

    /// <summary>Clipboard sync (image). If not consented, the caller must not generate the image conversion itself (privacy protection)</summary>
    public async Task SendClipboardImageAsync(byte[] png, int width, int height, string senderDeviceId,
        CancellationToken ct = default)
    {
        var msg = new ClipboardImageMessage
        {
            Png = png, Width = width, Height = height, SenderDeviceId = senderDeviceId,
            TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // An invalid image is dropped silently and nothing is sent.
        if (!msg.IsValid()) return;
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.ClipboardImage, payload, ct).ConfigureAwait(false);
    }

    // Send a chat message
    public async Task SendChatAsync(string text, string senderDeviceId, CancellationToken ct = default)
    {
        if (text.Length > ChatMessageData.MaxTextLength) text = text[..ChatMessageData.MaxTextLength];
        var msg = new ChatMessageData { Text = text, SenderDeviceId = senderDeviceId, TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.ChatMessage, payload, ct).ConfigureAwait(false);
    }

    // Event fired after remote mouse input has been applied on the host (for tracking idle time)
    public event Action? RemoteMouseApplied;

    // Mouse event (client → host)
    public async Task SendMouseEventAsync(MouseEventMessage msg, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.MouseEvent, payload, ct).ConfigureAwait(false);
    }

    // Keyboard event (client → host)
    public async Task SendKeyboardEventAsync(KeyboardEventMessage msg, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.KeyboardEvent, payload, ct).ConfigureAwait(false);
    }

    // Transmit an audio frame
    public async Task SendAudioAsync(AudioDataMessage msg, CancellationToken ct = default)
    {
        var payload = MessagePackSerializer.Serialize(msg, MsgPackOptions);
        await _connection.SendAsync(MessageType.AudioData, payload, ct).ConfigureAwait(false);
    }

    // Periodic ping (latency measurement and disconnect detection)
    private async Task SendPingAsync()
    {
        try
        {
            var payload = MessagePackSerializer.Serialize(new PingMessage { SentTimestamp = Environment.TickCount64 },
                MsgPackOptions);
            // Not tied to the session's cancellation
            await _connection.SendAsync(MessageType.Ping, payload, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            /* Disconnected or a transient error is detected on the receive side */
        }
    }

    // Received Ping → reply with Pong
    private async Task HandlePingAsync(byte[] payload, CancellationToken ct)
    {
        var ping = MessagePackSerializer.Deserialize<PingMessage>(payload, MsgPackOptions);
        var pongPayload = MessagePackSerializer.Serialize(
            new PongMessage { OriginalTimestamp = ping.SentTimestamp }, MsgPackOptions);
        await _connection.SendAsync(MessageType.Pong, pongPayload, ct).ConfigureAwait(false);
    }

    // Received Pong → measure latency
    private void HandlePong(byte[] payload)
    {
        var msg = MessagePackSerializer.Deserialize<PongMessage>(payload, MsgPackOptions);
        // Half the round trip, measured on this side's tick clock. A ping sent at 1000 whose pong
        // arrives at 1080 gives 40 ms.
        var latency = (Environment.TickCount64 - msg.OriginalTimestamp) / 2.0;
        // The timestamp comes back from the peer, so negative values and values of 10 s or more
        // are discarded rather than reported.
        if (latency is >= 0 and < 10000)
            LatencyMeasured?.Invoke(latency);
    }

    // Update permissions
    public void UpdatePermissions(ConnectionPermissions permissions)
    {
        // No lock: the receive loop sees the new value on its next read of the property.
        Permissions = permissions;
    }

    /// <summary>
    /// Ends this session's connection. Unlike silent disconnection, the peer is explicitly
    /// notified with MessageType.Disconnect.
    /// </summary>
    public async Task EndAsync()
    {
        // After dispose there is no connection left to notify.
        if (Volatile.Read(ref _disposed) == 1) return;
        // Cancel first so the receive loop and pumps stop before Disconnect is written. The send
        // then uses CancellationToken.None because _cts is already cancelled.
        await _cts.CancelAsync();
        try
        {
            await _connection.SendAsync(MessageType.Disconnect, [], CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Teardown proceeds even if sending the end notification fails
        }

        RaiseClosed();
    }

    // ============================================================
    // Disposal
    // ============================================================

    private int _disposed;

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        await _cts.CancelAsync();
        // Closed is raised before the timer, loop and connection are torn down, so subscribers can
        // still use them.
        RaiseClosed();
        // Disposing the timer first stops new ping ticks from firing against a connection about to
        // be disposed.
        if (_pingTimer != null) await _pingTimer.DisposeAsync();
        if (_receiveTask != null)
            await _receiveTask.ConfigureAwait(false);

        // Disposed only after the loop has exited, so the loop never reads from a disposed
        // connection.
        await _connection.DisposeAsync();
        _cts.Dispose();
    }

    private Timer? _pingTimer;
}
