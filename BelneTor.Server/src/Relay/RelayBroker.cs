using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using BelneTor.Server.Services;

namespace BelneTor.Server.Relay;

/// <summary>
/// Matches a host with a viewer per session id and shuttles bytes between them. The payload is
/// whatever the two tunnels put up, and the conversation is opaque to the server. Knows about
/// WebSockets, pairs, and byte counts. Knows nothing about screens, input, or what the bytes
/// mean.
///
/// There is no per-relay task and no loop to cancel. Two reads and two writes sit outstanding
/// at any moment. Stopping a pair sets its state, records the first reason, and completes its
/// signals; closing the sockets is left to the relay itself.
/// </summary>
public sealed class RelayBroker
{
    /// <summary>
    /// Charged per message on top of the payload, and counted into the burst size.
    /// </summary>
    private const int PerMessageCost = 64;
    private static readonly TimeSpan PairingGrace = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(3);
    private static readonly byte[] PairedPayload = Encoding.UTF8.GetBytes(RelayProtocol.PairedMessage);
    private readonly RelayOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _audit;
    private readonly object _gate = new();
    private readonly Dictionary<string, RelayPair> _pairs = new(StringComparer.Ordinal);
    private int _running;

    public RelayBroker(
        IOptions<RelayOptions> options,
        TimeProvider time,
        ILoggerFactory loggers)
    {
        _options = options.Value;
        _time = time;
        _audit = loggers.CreateLogger("BelneTor.Audit");
    }

    /// <summary>Relays in any state.</summary>
    public int Count { get { lock (_gate) { return _pairs.Count; } } }

    /// <summary>
    /// Relays past the pairing step. Relays are the thing that costs CPU.
    /// </summary>
    public int RunningCount { get { lock (_gate) { return _running; } } }

    /// <summary>
    /// False while the server is at its relay limit; the pipe answers 503 instead of upgrading.
    /// The same check <see cref="TryReserve" /> makes, so this is only a hint.
    /// </summary>
    public bool HasCapacity
    {
        // Waiting pairs are all pairs minus those counted as running; a joining pair already
        // counts as running.
        get { lock (_gate) { return _running < _options.MaxConcurrentRelays && _pairs.Count - _running < _options.MaxWaitingRelays; } }
    }

    // --- pairing -------------------------------------------------------------------------------

    /// <summary>
    /// Reserves a slot for this side: claims the second seat in an existing pair with the same
    /// session id, or opens a new pair to wait in. The effective capacity check happens here,
    /// inside the same lock that takes the seat — a relay that fills between an
    /// earlier <see cref="HasCapacity" /> and the upgrade still gets refused.
    /// </summary>
    public RelaySlot? TryReserve(RelayTicket ticket, IPAddress remoteAddress, out RelayReserveError error)
    {
        lock (_gate)
        {
            if (_pairs.TryGetValue(ticket.SessionId, out var pair))
            {
                // One second seat, ever, and never for the role that already sits in the pair.
                if (pair.State != PairState.Waiting || pair.First.Role == ticket.Role)
                {
                    error = RelayReserveError.Conflict;
                    return null;
                }

                // The limit is checked here, not where the ticket is issued: a relay that fills
                // in between must not start past the limit.
                if (_running >= _options.MaxConcurrentRelays)
                {
                    // Tickets are one-shot; the joiner's second dial cannot succeed. End the
                    // pair rather than leave a host holding its seat until the ticket expires.
                    StopLocked(pair, RelayStopReason.RelayFull);
                    error = RelayReserveError.Full;
                    return null;
                }

                // Each side gets its own receive buffer of the full message size at reservation.
                var side = new RelaySide(ticket.Role, ticket.DeviceId, remoteAddress,
                    _options.MaxMessageBytes);
                pair.Second = side;
                pair.State = PairState.Joining;
                // A joiner is about to get two pump tasks and two buffers: it counts as a
                // relay now, so the headroom cannot be spent on a new seat in the meantime.
                pair.CountsAsRunning = true;
                // Matched only by RemoveLocked, which clears CountsAsRunning first, so the count
                // drops once per pair.
                _running++;
                error = RelayReserveError.None;
                return new RelaySlot(pair, side, isFirst: false);
            }

            // The cap on pairs still waiting for their second side, across the whole server.
            if (_pairs.Count - _running >= _options.MaxWaitingRelays)
            {
                error = RelayReserveError.Full;
                return null;
            }

            var first = new RelaySide(ticket.Role, ticket.DeviceId, remoteAddress,
                _options.MaxMessageBytes);
            // The second side gets a short grace past ticket expiry, so a ticket used just before
            // it expires can still pair.
            pair = new RelayPair(ticket.SessionId, first, ticket.ExpiresAt + PairingGrace, _time);
            _pairs[ticket.SessionId] = pair;
            error = RelayReserveError.None;
            return new RelaySlot(pair, first, isFirst: true);
        }
    }

    /// <summary>A slot's holder gave up before <see cref="RunAsync" />. Safe after either.</summary>
    public void Release(RelaySlot slot) => Stop(slot.Pair, RelayStopReason.PeerDisconnected);

    /// <summary>The session is going — the far end stopped, or the server did.</summary>
    public void EndSession(string sessionId)
    {
        RelayPair? pair;
        // Stop takes the lock again; a pair stopped in between is left unchanged.
        lock (_gate) { _pairs.TryGetValue(sessionId, out pair); }
        if (pair is not null) Stop(pair, RelayStopReason.SessionEnded);
    }

    /// <summary>Server shutting down.</summary>
    public void StopAll()
    {
        RelayPair[] pairs;
        // A snapshot, since stopping removes pairs from the dictionary.
        lock (_gate) { pairs = [.. _pairs.Values]; }
        foreach (var pair in pairs) Stop(pair, RelayStopReason.ServerShutdown);
    }

    // --- the relay itself ----------------------------------------------------------------------

    /// <summary>
    /// One side's half of a relay. The first side waits here with its read already posted;
    /// the second side runs the relay.
    /// </summary>
    public async Task RunAsync(RelaySlot slot, WebSocket socket)
    {
        var pair = slot.Pair;
        var side = slot.Side;
        side.Socket = socket;

        if (!slot.IsFirst)
        {
            // The first side may still be between its upgrade and its wait; the relay needs its
            // socket and its posted read.
            await Task.WhenAny(pair.FirstReady.Task, pair.Stopped.Task).ConfigureAwait(false);
            bool running;
            lock (_gate)
            {
                // The pair may have been stopped since the reservation (deadline, release, session
                // end). Only a joining pair may start, and Ran tells the waiting side that the
                // relay now owns its socket.
                if (pair.State == PairState.Joining)
                {
                    pair.State = PairState.Running;
                    pair.Ran = true;
                }
                running = pair.State == PairState.Running;
            }

            if (!running)
            {
                await CloseSideAsync(side, pair.Reason ?? RelayStopReason.PeerDisconnected).ConfigureAwait(false);
                return;
            }

            // Releases the first side's wait.
            pair.Paired.TrySetResult();
            await RunPairAsync(pair).ConfigureAwait(false);
            return;
        }

        // The first side's read is posted now: data before pairing, or a close, ends the wait.
        side.PendingReceive = socket.ReceiveAsync(side.Buffer.AsMemory(), pair.Cancellation.Token).AsTask();
        pair.FirstReady.TrySetResult();

        // Task.Delay rejects negative delays, so a deadline already past becomes zero and the wait
        // ends at once.
        var wait = pair.Deadline - _time.GetUtcNow();
        var deadline = Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero,
            _time, pair.Cancellation.Token);
        var which = await Task.WhenAny(pair.Paired.Task, side.PendingReceive, deadline, pair.Stopped.Task)
            .ConfigureAwait(false);

        if (which != pair.Paired.Task)
        {
            // A completed read that is not a close is data sent before pairing. A faulted read or
            // a close counts as the peer closing. If the stop signal won, the reason recorded by
            // the stopper is kept, since StopLocked only fills it when empty.
            var reason = which == side.PendingReceive
                ? (side.PendingReceive.IsCompletedSuccessfully
                   && side.PendingReceive.Result.MessageType != WebSocketMessageType.Close
                    ? RelayStopReason.ProtocolViolation
                    : RelayStopReason.PeerClosed)
                : which == deadline ? RelayStopReason.PeerTimeout : RelayStopReason.SessionEnded;

            bool expired;
            lock (_gate)
            {
                // Only a waiting pair is ended by the deadline. A joining pair already has its
                // second seat and is ended only by this side's own read; otherwise the joiner
                // moves it to Running and this side falls through to wait for the relay.
                if (pair.State is PairState.Waiting
                    || (pair.State is PairState.Joining && which == side.PendingReceive))
                    StopLocked(pair, reason);
                // Stopped without having run means no relay will ever own this socket. A pair
                // stopped after it ran is left to the relay.
                expired = pair.State == PairState.Stopped && !pair.Ran;
            }

            if (expired)
            {
                // Never ran, so no relay owns this socket: close it here.
                await CloseWaitingSideAsync(pair, side).ConfigureAwait(false);
                LogNeverPaired(pair, side);
                return;
            }
        }

        // Both sides return only when the relay is done; this side's socket is still read and
        // written by the pumps until then.
        await pair.Completed.Task.ConfigureAwait(false);
    }

    private void Stop(RelayPair pair, RelayStopReason reason) { lock (_gate) StopLocked(pair, reason); }

    private void StopLocked(RelayPair pair, RelayStopReason reason)
    {
        // A running pair stays registered and counted until RunPairAsync has awaited every task;
        // its state is set to Stopped there, not here.
        if (pair.State == PairState.Running)
        {
            pair.Reason ??= reason;
            // A running relay closes its own sockets; it is only asked to stop.
            pair.StopRequested.TrySetResult();
            return;
        }

        // Stopping is idempotent: later calls keep the first reason and do nothing more.
        if (pair.State == PairState.Stopped) return;

        pair.Reason ??= reason;
        pair.State = PairState.Stopped;
        RemoveLocked(pair);

        // Stopped wakes the first side's wait; Completed releases any first side already waiting
        // on the relay.
        pair.Stopped.TrySetResult();
        pair.Completed.TrySetResult();
    }

    private void RemoveLocked(RelayPair pair)
    {
        // Compare before removing: new sessions can arrive while a pair is closing.
        if (_pairs.TryGetValue(pair.SessionId, out var current) && ReferenceEquals(current, pair))
            _pairs.Remove(pair.SessionId);

        if (pair.CountsAsRunning)
        {
            pair.CountsAsRunning = false;
            _running--;
        }
    }

    private async Task RunPairAsync(RelayPair pair)
    {
        var first = pair.First;
        var second = pair.Second;
        pair.Touch();
        var started = _time.GetTimestamp();
        // The two roles never match, since TryReserve refuses a second seat for the role already
        // present.
        var host = first.Role == RelayRole.Host ? first : second;
        var viewer = first.Role == RelayRole.Host ? second : first;

        _audit.LogInformation(
            "relay.start session={SessionId} host={HostDeviceId} viewer={ViewerDeviceId} host_ip={HostIp} viewer_ip={ViewerIp}",
            pair.SessionId, host.DeviceId, viewer.DeviceId,
            NetAddress.Mask(host.RemoteAddress), NetAddress.Mask(viewer.RemoteAddress));

        Task<PumpOutcome>? pumpFirst = null;
        Task<PumpOutcome>? pumpSecond = null;
        Task<bool>? watchdog = null;
        RelaySide? origin = null;
        RelayStopReason reason;

        try
        {
            // Sent before the pumps start, so the notice is the first thing each side receives. It
            // is the only text frame the server sends; text from a client ends the relay.
            await SendPairedAsync(first, pair.Cancellation.Token).ConfigureAwait(false);
            await SendPairedAsync(second, pair.Cancellation.Token).ConfigureAwait(false);

            // The first side's read was posted while it waited; its pump picks that read up,
            // since two outstanding receives on one socket are invalid.
            pumpFirst = PumpAsync(pair, first, second, first.PendingReceive);
            pumpSecond = PumpAsync(pair, second, first, null);
            watchdog = IdleWatchdogAsync(pair);

            var winner = await Task.WhenAny(pumpFirst, pumpSecond, watchdog, pair.StopRequested.Task).ConfigureAwait(false);
            if (winner == pumpFirst || winner == pumpSecond)
            {
                var outcome = await ((Task<PumpOutcome>)winner).ConfigureAwait(false);
                reason = outcome.Reason;
                origin = winner == pumpFirst ? first : second;
            }
            else if (winner == watchdog && watchdog.Result)
            {
                reason = RelayStopReason.IdleTimeout;
            }
            else
            {
                reason = pair.Reason ?? RelayStopReason.SessionEnded;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Reached when a pairing notice cannot be sent; the pumps may not have started.
            reason = RelayStopReason.PeerDisconnected;
        }

        // This reason is the one used for both close frames and the stop log.
        lock (_gate) pair.Reason = reason;
        // From here the pumps keep reading but stop forwarding, so each peer's answer to the close
        // frame below is still received.
        pair.Stopping = true;

        await Task.WhenAll(
            CloseSideAsync(first, reason, echoOnly: ReferenceEquals(origin, first)),
            CloseSideAsync(second, reason, echoOnly: ReferenceEquals(origin, second))).ConfigureAwait(false);

        // Let the pumps see the closes, but do not let a frozen peer keep the slot forever.
        var pumps = new List<Task>(3);
        if (pumpFirst is not null) pumps.Add(pumpFirst);
        if (pumpSecond is not null) pumps.Add(pumpSecond);
        // A timeout is swallowed; the cancellation below ends whatever is still reading.
        try { await Task.WhenAll(pumps).WaitAsync(DrainTimeout, _time).ConfigureAwait(false); }
        catch (TimeoutException) { /* cancelled below */ }

        pair.Cancellation.Cancel();

        // Everything still running is awaited, so the slot and the count are not released
        // while a task still touches a socket.
        if (watchdog is not null) pumps.Add(watchdog);
        // A pump that never started leaves the first side's read outstanding; cancelling ended it.
        if (first.PendingReceive is not null && pumpFirst is null) pumps.Add(first.PendingReceive);
        try { await Task.WhenAll(pumps).ConfigureAwait(false); } catch { /* observed */ }

        lock (_gate)
        {
            // Set only after every task has ended, so the count never drops while a socket is
            // still in use.
            pair.State = PairState.Stopped;
            RemoveLocked(pair);
        }

        _audit.LogInformation(
            "relay.stop session={SessionId} reason={Reason} host_to_viewer_bytes={HostToViewer} viewer_to_host_bytes={ViewerToHost} duration_s={Duration}",
            pair.SessionId, reason, host.BytesForwarded, viewer.BytesForwarded,
            Math.Round(_time.GetElapsedTime(started).TotalSeconds, 1));

        // Signalled after the stop log, so the first side's RunAsync returns only once the relay
        // has fully ended.
        pair.Stopped.TrySetResult();
        pair.Completed.TrySetResult();
    }

    private async Task<PumpOutcome> PumpAsync(
        RelayPair pair, RelaySide source, RelaySide target, Task<ValueWebSocketReceiveResult>? firstReceive)
    {
        var ct = pair.Cancellation.Token;
        var buffer = source.Buffer;
        var max = buffer.Length;
        // Per second with headroom for a full message and its framing. A burst can use the
        // headroom; sustained traffic gets the configured rate.
        var burst = Math.Max(_options.MaxBytesPerSecond, 2L * (max + PerMessageCost));
        // One bucket per pump: each direction is limited on its own.
        var bucket = new TokenBucket(_options.MaxBytesPerSecond, burst, _time);

        try
        {
            while (true)
            {
                var count = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    // A full buffer with the message still unfinished: the message is too big.
                    if (count == max) return new PumpOutcome(RelayStopReason.MessageTooBig);
                    result = firstReceive is not null
                        ? await firstReceive.ConfigureAwait(false)
                        : await source.Socket.ReceiveAsync(buffer.AsMemory(count, max - count), ct).ConfigureAwait(false);
                    // The posted read is used once; later reads go to the socket.
                    firstReceive = null;
                    if (result.MessageType == WebSocketMessageType.Close)
                        return new PumpOutcome(RelayStopReason.PeerClosed);
                    // Only binary messages are relayed.
                    if (result.MessageType == WebSocketMessageType.Text)
                        return new PumpOutcome(RelayStopReason.TextFrame);
                    count += result.Count;
                } while (!result.EndOfMessage);

                // Once the relay is stopping, messages are still read so the close can come
                // through, but no longer forwarded.
                if (!pair.Stopping)
                {
                    pair.Touch();

                    // The charge covers the payload and a fixed cost per message.
                    await bucket.ConsumeAsync(count + PerMessageCost, ct).ConfigureAwait(false);

                    // Sends to the target come from the other pump and from the close; the
                    // receive never takes this lock.
                    await target.SendLock.WaitAsync(ct).ConfigureAwait(false);
                    try { await target.Socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
                    finally { target.SendLock.Release(); }
                    // Counts payload only, not the per-message charge. Written only by the
                    // source's pump.
                    source.BytesForwarded += count;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            return new PumpOutcome(RelayStopReason.PeerDisconnected);
        }
    }

    private async Task<bool> IdleWatchdogAsync(RelayPair pair)
    {
        // Checked once a second, so an idle stop can land up to a second after the limit. Traffic
        // in either direction resets it, as both pumps touch the same pair.
        var idle = TimeSpan.FromSeconds(_options.IdleTimeoutSeconds);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _time);
        try
        {
            while (await timer.WaitForNextTickAsync(pair.Cancellation.Token).ConfigureAwait(false))
                if (_time.GetElapsedTime(pair.LastActivity) >= idle) return true;
        }
        catch (OperationCanceledException) { /* pair ended */ }
        return false;
    }

    private static async Task SendPairedAsync(RelaySide side, CancellationToken ct)
    {
        await side.SendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await side.Socket.SendAsync(
                new ArraySegment<byte>(PairedPayload),
                WebSocketMessageType.Text, endOfMessage: true,
                ct).ConfigureAwait(false);
        }
        finally { side.SendLock.Release(); }
    }

    private async Task CloseWaitingSideAsync(RelayPair pair, RelaySide side)
    {
        await CloseSideAsync(side, pair.Reason ?? RelayStopReason.PeerDisconnected).ConfigureAwait(false);

        if (side.PendingReceive is not null)
        {
            // Gives the peer time to answer the close before its read is cancelled.
            try { await side.PendingReceive.WaitAsync(CloseTimeout, _time).ConfigureAwait(false); }
            catch { /* observed; the cancellation below ends it */ }
        }

        pair.Cancellation.Cancel();
    }

    private async Task CloseSideAsync(
        RelaySide side,
        RelayStopReason reason,
        bool echoOnly = false)
    {
        var socket = side.Socket;
        // Null when RunAsync never attached a socket to this side.
        if (socket is null) return;

        var (status, description) = CloseCode(reason);
        // A bounded time for the close, so one frozen client cannot hold it open.
        using var timeout = new CancellationTokenSource(CloseTimeout, _time);
        try
        {
            // The lock wait shares the close timeout, so a send stuck on a frozen peer cannot hold
            // the close up past it.
            await side.SendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                // A close may only be sent while the output side is still open; CloseOutputAsync
                // does not wait for the peer's reply.
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(status, description, timeout.Token).ConfigureAwait(false);
            }
            finally { side.SendLock.Release(); }
        }
        catch
        {
            /* peer already gone — relay already ended */
        }
    }

    /// <summary>
    /// Codes from 4002 up lie in the 4000–4999 range the WebSocket protocol leaves to applications.
    /// </summary>
    private static (WebSocketCloseStatus Status, string Description) CloseCode(RelayStopReason reason) =>
        reason switch
        {
            RelayStopReason.PeerClosed => (WebSocketCloseStatus.NormalClosure, "peer closed"),
            RelayStopReason.PeerDisconnected => (WebSocketCloseStatus.EndpointUnavailable, "peer disconnected"),
            RelayStopReason.PeerTimeout => ((WebSocketCloseStatus)RelayProtocol.ClosePeerTimeout, "peer did not arrive"),
            RelayStopReason.ProtocolViolation => (WebSocketCloseStatus.PolicyViolation, "data before pairing"),
            RelayStopReason.MessageTooBig => (WebSocketCloseStatus.MessageTooBig, "message too big"),
            RelayStopReason.TextFrame => (WebSocketCloseStatus.InvalidMessageType, "binary only"),
            RelayStopReason.IdleTimeout => ((WebSocketCloseStatus)RelayProtocol.CloseIdleTimeout, "idle timeout"),
            RelayStopReason.SessionEnded => ((WebSocketCloseStatus)RelayProtocol.CloseSessionEnded, "session ended"),
            RelayStopReason.ServerShutdown => (WebSocketCloseStatus.EndpointUnavailable, "server shutting down"),
            RelayStopReason.RelayFull => ((WebSocketCloseStatus)RelayProtocol.CloseRelayFull, "relay full"),
            _ => (WebSocketCloseStatus.InternalServerError, "error"),
        };

    private void LogNeverPaired(RelayPair pair, RelaySide side) =>
        _audit.LogInformation("relay.unpaired session={SessionId} role={Role} device={DeviceId} ip={Ip} reason={Reason}",
            pair.SessionId, side.Role, side.DeviceId, NetAddress.Mask(side.RemoteAddress), pair.Reason);

    /// <summary>Why a pump stopped reading.</summary>
    private readonly record struct PumpOutcome(RelayStopReason Reason);
}

/// <summary>One side of a relay: its socket, its buffer, and what it has forwarded.</summary>
internal sealed class RelaySide(RelayRole role, string deviceId, IPAddress remoteAddress, int maxMessageBytes)
{
    public RelayRole Role { get; } = role;
    public string DeviceId { get; } = deviceId;
    public IPAddress RemoteAddress { get; } = remoteAddress;

    /// <summary>Receive buffer; one message must fit in it.</summary>
    public byte[] Buffer { get; } = new byte[maxMessageBytes];

    /// <summary>
    /// Serialises sends to this socket: the forwarded messages, the pairing notice and the close
    /// frame. Never held across a receive.
    /// </summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);

    public WebSocket? Socket { get; set; }
    public Task<ValueWebSocketReceiveResult>? PendingReceive { get; set; }
    public long BytesForwarded { get; set; }
}

/// <summary>One pairing attempt: one session id, two slots, and the state that decides.</summary>
internal sealed class RelayPair(string sessionId, RelaySide first, DateTimeOffset deadline, TimeProvider time)
{
    private readonly TimeProvider _time = time;
    /// <summary>
    /// A pair starts as active at creation; RunPairAsync touches it again when the relay starts.
    /// </summary>
    private long _lastActivity = time.GetTimestamp();
    /// <summary>
    /// Written by the relay and read by both pumps without a lock.
    /// </summary>
    public volatile bool Stopping;

    public string SessionId { get; } = sessionId;
    public RelaySide First { get; } = first;
    public DateTimeOffset Deadline { get; } = deadline;

    /// <summary>Timestamp of the last forwarded message, read atomically.</summary>
    public long LastActivity => Interlocked.Read(ref _lastActivity);

    /// <summary>
    /// Interlocked keeps the 64-bit timestamp whole while the watchdog reads it concurrently.
    /// </summary>
    public void Touch() => Interlocked.Exchange(ref _lastActivity, _time.GetTimestamp());

    /// <summary>Null until the second side arrives — and forever, if it does not.</summary>
    public RelaySide? Second { get; set; }

    public PairState State { get; set; }

    /// <summary>Why the pair stopped; logged with it.</summary>
    public RelayStopReason? Reason { get; set; }

    /// <summary>The relay was started by the second side.</summary>
    public bool Ran { get; set; }

    /// <summary>Holds a relay-limit slot while running.</summary>
    public bool CountsAsRunning { get; set; }

    public CancellationTokenSource Cancellation { get; } = new();

    /// <summary>The first side's socket is set and its read posted, so the relay may start.</summary>
    public TaskCompletionSource FirstReady { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Both sides present — the first side's wait releases.</summary>
    public TaskCompletionSource Paired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The pair has stopped, before or after it ran.</summary>
    public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>A stop was asked of a running relay, which then closes its sockets.</summary>
    public TaskCompletionSource StopRequested { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Both the relay and, where there is one, the wait complete it.</summary>
    public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
