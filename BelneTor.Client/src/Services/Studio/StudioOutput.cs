using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// One encoder for the engine's program: an FFmpeg process fed raw BGRA frames on its standard
/// input and the mixed audio over a loopback socket. A recording writes Matroska to
/// <see cref="StudioOutputOptions.Target"/>; a stream publishes FLV through an
/// <see cref="RtmpKeyRelay"/>, so the stream key never appears on FFmpeg's command line. A stream
/// that drops is restarted (with a new relay) while AutoReconnect allows.
/// </summary>
public sealed partial class StudioOutput : IAsyncDisposable
{
    private const int QueuedFrames = 8;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(15);

    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private Session? _session;
    private Task? _supervisor;
    private volatile StudioOutputState _state = StudioOutputState.Idle;
    private volatile string? _lastError;
    private readonly Stopwatch _elapsed = new();
    private long _sent, _dropped, _offline;
    private int _reconnects;
    private double _bitrate, _speed;

    public StudioOutput(StudioOutputOptions options) => Options = options;

    public StudioOutputOptions Options { get; }
    public StudioOutputState State => _state;
    public string? LastError => _lastError;

    /// <summary>Raised off the UI thread on every state change, with the reason for failures.</summary>
    public event Action<StudioOutputState, string?>? StateChanged;

    /// <summary>
    /// Starts the encoder and waits until it is live. False on failure (State Failed, LastError
    /// set) or when <see cref="StopAsync"/> was called meanwhile (State Stopped, no error).
    /// </summary>
    public async Task<bool> StartAsync()
    {
        if (_state != StudioOutputState.Idle) return _state == StudioOutputState.Live;
        SetState(StudioOutputState.Connecting, null);
        var session = await RunSessionAsync().ConfigureAwait(false);
        if (session == null)
        {
            if (_stop.IsCancellationRequested) SetState(StudioOutputState.Stopped, null);
            else SetState(StudioOutputState.Failed, _lastError ??= "FFmpeg başlatılamadı");
            return false;
        }
        _elapsed.Start();
        SetState(StudioOutputState.Live, null);
        _supervisor = Task.Run(() => SuperviseAsync(session));
        return true;
    }

    /// <summary>Ends the output: the encoder gets end-of-input and finishes its file or stream.</summary>
    public async Task StopAsync()
    {
        if (_state is StudioOutputState.Stopped or StudioOutputState.Failed) return;
        var wasRunning = _state is StudioOutputState.Live or StudioOutputState.Reconnecting;
        if (wasRunning) SetState(StudioOutputState.Stopping, null);
        _stop.Cancel();
        Session? session;
        lock (_lock) session = _session;
        if (session != null) await session.FinishAsync().ConfigureAwait(false);
        if (_supervisor != null) await _supervisor.ConfigureAwait(false);
        _elapsed.Stop();
        if (wasRunning) SetState(StudioOutputState.Stopped, null);
    }

    public StudioOutputStats GetStats() => new(_state, _elapsed.Elapsed, Volatile.Read(ref _bitrate),
        Interlocked.Read(ref _sent), Interlocked.Read(ref _dropped), Interlocked.Read(ref _offline),
        Volatile.Read(ref _reconnects), Volatile.Read(ref _speed), _lastError);

    /// <summary>
    /// The engine's frame (BGRA, Width×Height) and its audio (48 kHz stereo float). Never blocks:
    /// when the encoder lags, the frame and its audio are dropped together, so sound and picture
    /// stay aligned.
    /// </summary>
    internal void WriteFrame(byte[] frame, ReadOnlySpan<float> audio)
    {
        Session? session;
        lock (_lock) session = _session;
        if (session == null)
        {
            if (_state == StudioOutputState.Reconnecting) Interlocked.Increment(ref _offline);
            return;
        }
        if (session.Offer(frame, audio)) Interlocked.Increment(ref _sent);
        else Interlocked.Increment(ref _dropped);
    }

    /// <summary>Starts one FFmpeg run and waits for its first encoded frame; null on failure.</summary>
    private async Task<Session?> RunSessionAsync()
    {
        var ffmpeg = Options.FfmpegPath ?? FfmpegRecorder.FindFfmpeg();
        if (ffmpeg == null)
        {
            _lastError = "FFmpeg bulunamadı";
            return null;
        }
        Session session;
        try
        {
            session = Session.Start(this, ffmpeg);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
            or SocketException or UriFormatException or IOException)
        {
            _lastError = Redact("FFmpeg başlatılamadı: " + ex.Message);
            return null;
        }
        lock (_lock) _session = session;
        var live = await Task.WhenAny(session.Live.Task, Task.Delay(ConnectTimeout, _stop.Token)
            .ContinueWith(_ => false, TaskScheduler.Default)).ConfigureAwait(false);
        if (live.Result && !_stop.IsCancellationRequested) return session;
        lock (_lock) _session = null;
        await session.FinishAsync().ConfigureAwait(false);
        if (!_stop.IsCancellationRequested)
            _lastError = Redact(session.Relay?.LastError ?? session.ErrorText ?? "bağlantı zaman aşımına uğradı");
        await session.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>Watches the running encoder; a stream that ends unasked is restarted with back-off.</summary>
    private async Task SuperviseAsync(Session session)
    {
        while (true)
        {
            while (!session.Exited.Task.IsCompleted && !_stop.IsCancellationRequested)
            {
                await Task.WhenAny(session.Exited.Task, Task.Delay(1000, _stop.Token).ContinueWith(_ => { }, TaskScheduler.Default)).ConfigureAwait(false);
                // A wedged upstream socket: the encoder may still look busy, so the relay's stall
                // time decides.
                if (session.Relay?.UpstreamStalledFor > StallLimit) session.Kill();
            }
            if (_stop.IsCancellationRequested)
            {
                // StopAsync is ending the encoder; it must finish its file before it is released.
                await session.FinishAsync().ConfigureAwait(false);
                lock (_lock) _session = null;
                await session.DisposeAsync().ConfigureAwait(false);
                return;
            }
            lock (_lock) _session = null;
            var reason = Redact(session.Relay?.LastError ?? session.ErrorText ?? "FFmpeg beklenmedik şekilde kapandı");
            await session.DisposeAsync().ConfigureAwait(false);
            _lastError = reason;
            if (Options.Kind != StudioOutputKind.Stream || !Options.AutoReconnect)
            {
                SetState(StudioOutputState.Failed, reason);
                return;
            }
            SetState(StudioOutputState.Reconnecting, reason);
            Session? next = null;
            for (int attempt = 0; attempt < Options.MaxReconnectAttempts && next == null && !_stop.IsCancellationRequested; attempt++)
            {
                // 2, 4, 8, 16, then 30 seconds between attempts.
                var delay = TimeSpan.FromSeconds(Math.Min(30, 2 << Math.Min(attempt, 4)));
                try { await Task.Delay(delay, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                next = await RunSessionAsync().ConfigureAwait(false);
            }
            if (_stop.IsCancellationRequested)
            {
                if (next != null) await next.FinishAsync().ConfigureAwait(false);
                if (next != null) await next.DisposeAsync().ConfigureAwait(false);
                return;
            }
            if (next == null)
            {
                SetState(StudioOutputState.Failed, _lastError);
                return;
            }
            Interlocked.Increment(ref _reconnects);
            SetState(StudioOutputState.Live, null);
            session = next;
        }
    }

    private void SetState(StudioOutputState state, string? message)
    {
        _state = state;
        StateChanged?.Invoke(state, message);
    }

    /// <summary>Removes the key (plain and URL-escaped) from any text that may reach the UI or log.</summary>
    private string Redact(string text) => StreamTargets.Redact(text, Options.Secret ?? "");

    private void OnProgress(string line)
    {
        if (Progress().Match(line) is { Success: true } m)
        {
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var kbps))
                Volatile.Write(ref _bitrate, kbps);
            if (double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
                Volatile.Write(ref _speed, speed);
        }
    }

    [GeneratedRegex(@"^frame=\s*(\d+)")]
    private static partial Regex FrameCount();

    [GeneratedRegex(@"bitrate=\s*([\d.]+)kbits/s.*?speed=\s*([\d.]+)x")]
    private static partial Regex Progress();

    public async ValueTask DisposeAsync()
    {
        if (_state is not (StudioOutputState.Stopped or StudioOutputState.Failed or StudioOutputState.Idle))
            await StopAsync().ConfigureAwait(false);
        _stop.Cancel();
        Session? session;
        lock (_lock) (session, _session) = (_session, null);
        if (session != null) await session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>One FFmpeg process with its two input feeds and, for a stream, its relay.</summary>
    private sealed class Session : IAsyncDisposable
    {
        private readonly StudioOutput _owner;
        private readonly Process _process;
        private readonly TcpListener _audioListener;
        private readonly Channel<byte[]> _queue =
            Channel.CreateBounded<byte[]>(new BoundedChannelOptions(QueuedFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        private readonly Channel<(float[] Audio, int Samples)> _audio = Channel.CreateUnbounded<(float[], int)>();
        private readonly Task _videoPump, _audioPump, _stderr;
        private readonly StringBuilder _errors = new();
        private int _frameBytes;

        public TaskCompletionSource<bool> Live { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public RtmpKeyRelay? Relay { get; }
        public string? ErrorText
        {
            get { lock (_errors) return _errors.Length == 0 ? null : _errors.ToString().Trim(); }
        }

        private Session(StudioOutput owner, Process process, TcpListener audioListener, RtmpKeyRelay? relay)
        {
            _owner = owner;
            _process = process;
            _audioListener = audioListener;
            Relay = relay;
            _frameBytes = owner.Options.Width * owner.Options.Height * 4;
            _videoPump = Task.Run(PumpVideoAsync);
            _audioPump = Task.Run(PumpAudioAsync);
            _stderr = Task.Run(ReadErrorsAsync);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                Live.TrySetResult(false);
                Exited.TrySetResult();
            };
            if (process.HasExited)
            {
                Live.TrySetResult(false);
                Exited.TrySetResult();
            }
        }

        public static Session Start(StudioOutput owner, string ffmpeg)
        {
            var o = owner.Options;
            var audioListener = new TcpListener(IPAddress.Loopback, 0);
            audioListener.Start(1);
            RtmpKeyRelay? relay = null;
            try
            {
                var info = new ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardError = true,
                    StandardErrorEncoding = Encoding.UTF8,
                };
                var args = new List<string>
                {
                    "-hide_banner", "-loglevel", "error", "-stats", "-y",
                    // Both inputs are raw with every parameter given, so no probing is needed.
                    "-probesize", "32", "-analyzeduration", "0",
                    "-thread_queue_size", "8", "-f", "rawvideo", "-pix_fmt", "bgra",
                    "-s", $"{o.Width}x{o.Height}", "-r", o.Fps.ToString(CultureInfo.InvariantCulture),
                    "-itsoffset", o.VideoDelaySeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", "pipe:0",
                    "-probesize", "32", "-analyzeduration", "0",
                    "-thread_queue_size", "512", "-f", "f32le", "-ar", "48000", "-ac", "2",
                    "-i", $"tcp://127.0.0.1:{((IPEndPoint)audioListener.LocalEndpoint).Port}",
                    "-map", "0:v", "-map", "1:a",
                };
                args.AddRange(o.VideoCodecArgs);
                args.AddRange(["-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", $"{o.AudioBitrateKbps}k", "-ar", "48000"]);
                if (o.Kind == StudioOutputKind.Stream)
                {
                    relay = RtmpKeyRelay.Start(RtmpPublishTarget.Parse(o.Target, o.Secret));
                    args.AddRange(["-f", "flv", .. relay.FfmpegOutputArgs]);
                }
                else
                {
                    args.AddRange(["-f", "matroska", o.Target]);
                }
                foreach (var a in args) info.ArgumentList.Add(a);
                var process = Process.Start(info) ?? throw new InvalidOperationException("FFmpeg başlatılamadı");
                return new Session(owner, process, audioListener, relay);
            }
            catch
            {
                audioListener.Stop();
                relay?.DisposeAsync().AsTask().Wait();
                throw;
            }
        }

        public bool Offer(byte[] frame, ReadOnlySpan<float> audio)
        {
            if (Exited.Task.IsCompleted) return false;
            var copy = ArrayPool<byte>.Shared.Rent(_frameBytes);
            // Filled before it is queued: the pump may write it out as soon as it is in the queue.
            Buffer.BlockCopy(frame, 0, copy, 0, _frameBytes);
            if (!_queue.Writer.TryWrite(copy))
            {
                ArrayPool<byte>.Shared.Return(copy);
                return false;
            }
            // The frame's audio goes its own way at once, so a video pipe that is still full
            // never holds back the sound FFmpeg waits for.
            var sound = ArrayPool<float>.Shared.Rent(Math.Max(1, audio.Length));
            audio.CopyTo(sound);
            _audio.Writer.TryWrite((sound, audio.Length));
            return true;
        }

        private async Task PumpVideoAsync()
        {
            var stdin = _process.StandardInput.BaseStream;
            try
            {
                await foreach (var frame in _queue.Reader.ReadAllAsync())
                {
                    try
                    {
                        await stdin.WriteAsync(frame.AsMemory(0, _frameBytes)).ConfigureAwait(false);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(frame);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // the encoder went away
            }
            finally
            {
                _audio.Writer.TryComplete();
                try { stdin.Close(); } catch (IOException) { }
            }
        }

        private async Task PumpAudioAsync()
        {
            TcpClient? client = null;
            try
            {
                client = await _audioListener.AcceptTcpClientAsync().ConfigureAwait(false);
                client.NoDelay = true;
                var stream = client.GetStream();
                var bytes = new byte[StudioAudioMixer.SampleRate * StudioAudioMixer.Channels * sizeof(float)];
                await foreach (var (sound, samples) in _audio.Reader.ReadAllAsync())
                {
                    Buffer.BlockCopy(sound, 0, bytes, 0, samples * sizeof(float));
                    ArrayPool<float>.Shared.Return(sound);
                    await stream.WriteAsync(bytes.AsMemory(0, samples * sizeof(float))).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
            }
            finally
            {
                client?.Dispose();
                _audioListener.Stop();
            }
        }

        private async Task ReadErrorsAsync()
        {
            var reader = _process.StandardError;
            var line = new StringBuilder();
            var buffer = new char[1024];
            int n;
            try
            {
                while ((n = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (buffer[i] is not ('\r' or '\n'))
                        {
                            line.Append(buffer[i]);
                            continue;
                        }
                        if (line.Length == 0) continue;
                        var text = line.ToString();
                        line.Clear();
                        if (text.StartsWith("frame=", StringComparison.Ordinal))
                        {
                            _owner.OnProgress(text);
                            // The first progress line with encoded frames means the output is open.
                            if (FrameCount().Match(text) is { Success: true } f && f.Groups[1].Value != "0") Live.TrySetResult(true);
                        }
                        else
                        {
                            lock (_errors)
                            {
                                // Only the last few lines are kept, as the failure reason.
                                if (_errors.Length > 2000) _errors.Clear();
                                _errors.AppendLine(text);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }

        public void Kill()
        {
            try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
        }

        /// <summary>End of input: the queue drains, FFmpeg flushes and exits, or is killed after a grace time.</summary>
        public async Task FinishAsync()
        {
            _queue.Writer.TryComplete();
            var exited = await Task.WhenAny(Exited.Task, Task.Delay(StopTimeout)).ConfigureAwait(false);
            if (exited != Exited.Task)
            {
                Kill();
                await Task.WhenAny(Exited.Task, Task.Delay(StopTimeout)).ConfigureAwait(false);
            }
            // An encoder that died before taking its audio connection leaves the accept pending.
            _audioListener.Stop();
            await Task.WhenAll(_videoPump, _audioPump).ConfigureAwait(false);
            // Its last words are the failure reason, so they are read to the end.
            await Task.WhenAny(_stderr, Task.Delay(2000)).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            _queue.Writer.TryComplete();
            Kill();
            _audioListener.Stop();
            if (Relay != null) await Relay.DisposeAsync().ConfigureAwait(false);
            try { await Task.WhenAll(_videoPump, _audioPump).WaitAsync(StopTimeout).ConfigureAwait(false); }
            catch (TimeoutException) { }
            while (_queue.Reader.TryRead(out var frame)) ArrayPool<byte>.Shared.Return(frame);
            _process.Dispose();
        }
    }
}
