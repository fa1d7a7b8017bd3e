using System.Diagnostics;
using BelneTor.Capture;
using BelneTor.Core.Abstractions;

namespace BelneTor.Client.Services;

/// <summary>What a stopped recording amounts to; Error is the sink's failure, if it had one.</summary>
public sealed record RecordingStats(long FramesWritten, TimeSpan VideoDuration, string? Error);

/// <summary>
/// One screen recording: captures a monitor at a fixed frame rate on its own thread (only the part a window
/// covers, when a region is given; with the cursor, when an overlay is given) and hands each frame to the
/// sink. Pausing stops the frames and the clock; the audio capture, when given, pauses with it and is stopped
/// padded to the video's length. Events are raised on the recording thread.
/// </summary>
public sealed class ScreenRecordingSession
{
    private static readonly TimeSpan PreviewInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>Falling this far behind the frame schedule means the sink cannot keep up.</summary>
    private static readonly TimeSpan BackpressureLag = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan BackpressureRepeat = TimeSpan.FromSeconds(10);

    private readonly IScreenCapture _capture;
    private readonly IVideoFrameSink _sink;
    private readonly int _fps;
    private readonly IFrameOverlay? _overlay;
    private readonly Func<CaptureRect?>? _region;
    private readonly RecordingAudioCapture? _audio;
    private readonly Stopwatch _clock = new();
    private readonly object _pauseLock = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private long _framesWritten;
    private volatile bool _paused;

    /// <param name="capture">An initialised capture; the session disposes it when it stops.</param>
    /// <param name="region">The window's part of the frame, read again for every frame so the recording
    /// follows the window; null keeps the last place.</param>
    public ScreenRecordingSession(IScreenCapture capture, IVideoFrameSink sink, int fps,
        IFrameOverlay? overlay = null, Func<CaptureRect?>? region = null, RecordingAudioCapture? audio = null)
    {
        _capture = capture;
        _sink = sink;
        _fps = Math.Max(1, fps);
        _overlay = overlay;
        _region = region;
        _audio = audio;
        var first = region?.Invoke();
        Width = first?.Width ?? capture.Width;
        Height = first?.Height ?? capture.Height;
    }

    /// <summary>Size of every frame the sink gets: the window region's size at the start, else the monitor's.
    /// The sink is started with it.</summary>
    public int Width { get; }
    public int Height { get; }
    public bool IsPaused => _paused;
    /// <summary>Recorded time; paused spans are not counted.</summary>
    public TimeSpan Elapsed => _clock.Elapsed;
    public long FramesWritten => Interlocked.Read(ref _framesWritten);
    public string? SinkPath => _sink.FilePath;

    /// <summary>A copy of a recorded frame, about ten times a second.</summary>
    public event Action<byte[], int, int>? Preview;
    /// <summary>The sink has fallen more than a second behind real time.</summary>
    public event Action? Backpressure;
    /// <summary>Recording ended on its own (sink or capture failure); the text says why.</summary>
    public event Action<string>? Faulted;

    public void Start()
    {
        _clock.Start();
        _loop = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning);
    }

    public void Pause()
    {
        lock (_pauseLock)
        {
            if (_paused) return;
            _paused = true;
            _clock.Stop();
            _audio?.Pause();
        }
    }

    public void Resume()
    {
        lock (_pauseLock)
        {
            if (!_paused) return;
            _paused = false;
            _clock.Start();
            _audio?.Resume();
        }
    }

    private void Loop()
    {
        int capW = _capture.Width, capH = _capture.Height;
        int originX = _capture.OriginX, originY = _capture.OriginY;
        var raw = new byte[capW * capH * 4];
        var frame = new byte[raw.Length];
        bool cropped = Width != capW || Height != capH;
        var output = cropped ? new byte[Width * Height * 4] : frame;
        var interval = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / _fps);
        var captureTimeout = TimeSpan.FromTicks(interval.Ticks / 4);
        var ct = _cts.Token;
        int regionX = 0, regionY = 0;
        bool haveFrame = false;
        var lastPreview = -PreviewInterval;
        var lastWarning = -BackpressureRepeat;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (_paused)
                {
                    ct.WaitHandle.WaitOne(20);
                    continue;
                }
                // An unchanged screen keeps the previous pixels, which are written again to hold the frame rate.
                haveFrame |= _capture.TryCaptureRaw(captureTimeout, raw);
                if (!haveFrame)
                {
                    ct.WaitHandle.WaitOne(interval);
                    continue;
                }
                // The cursor goes into a copy, so the next tick's unchanged screen is still clean.
                Buffer.BlockCopy(raw, 0, frame, 0, raw.Length);
                _overlay?.Draw(frame, capW, capH, originX, originY);
                if (cropped)
                {
                    if (_region?.Invoke() is { } r)
                    {
                        regionX = Math.Clamp(r.X, 0, capW - Width);
                        regionY = Math.Clamp(r.Y, 0, capH - Height);
                    }
                    for (int row = 0; row < Height; row++)
                        Buffer.BlockCopy(frame, ((regionY + row) * capW + regionX) * 4, output, row * Width * 4, Width * 4);
                }

                _sink.WriteFrame(output, Width, Height);
                if (!_sink.IsHealthy)
                {
                    Faulted?.Invoke(_sink.LastError);
                    return;
                }
                var written = Interlocked.Increment(ref _framesWritten);
                var now = _clock.Elapsed;
                if (Preview != null && now - lastPreview >= PreviewInterval)
                {
                    lastPreview = now;
                    Preview(output.ToArray(), Width, Height);
                }
                // The next frame is due at written × interval of recorded time.
                var wait = interval * written - now;
                if (wait > TimeSpan.Zero)
                    ct.WaitHandle.WaitOne(wait);
                else if (-wait > BackpressureLag && now - lastWarning > BackpressureRepeat)
                {
                    lastWarning = now;
                    Backpressure?.Invoke();
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faulted?.Invoke("Ekran yakalama durdu: " + ex.Message);
        }
    }

    /// <summary>Ends the loop, lets the sink finish its file, stops the audio padded to the video's length
    /// and releases the capture.</summary>
    public async Task<RecordingStats> StopAsync()
    {
        _cts.Cancel();
        if (_loop != null)
            await _loop.ConfigureAwait(false);
        _clock.Stop();
        var frames = FramesWritten;
        var duration = TimeSpan.FromTicks(frames * TimeSpan.TicksPerSecond / _fps);
        await Task.Run(_sink.Stop).ConfigureAwait(false);
        _audio?.Stop(duration);
        _capture.Dispose();
        return new RecordingStats(frames, duration, _sink.IsHealthy ? null : _sink.LastError);
    }
}
