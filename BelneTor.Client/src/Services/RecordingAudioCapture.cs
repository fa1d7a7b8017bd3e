using System.Diagnostics;
using NAudio.Wave;

namespace BelneTor.Client.Services;

/// <summary>
/// Captures system audio (WASAPI loopback) and microphone into two time-aligned WAV files while a session is
/// being recorded. Loopback produces no packets during silence, so each track timestamps its writes against a
/// shared clock and pads silence gaps to keep the two files aligned.
/// </summary>
public sealed class RecordingAudioCapture : IDisposable
{
    /// <summary>A gap longer than this is treated as real silence and padded; shorter is scheduling jitter.</summary>
    private static readonly TimeSpan LoopbackGapThreshold = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Microphone gaps up to 500 ms are treated as jitter and not padded.
    /// </summary>
    private static readonly TimeSpan MicGapThreshold = TimeSpan.FromMilliseconds(500);

    private readonly Stopwatch _clock = new();
    private readonly object _lock = new();
    private WasapiLoopbackCapture? _loopback;
    private WaveInEvent? _microphone;
    private AlignedTrackWriter? _systemTrack;
    private AlignedTrackWriter? _micTrack;
    private volatile bool _paused;
    private bool _disposed;

    public string? SystemAudioPath { get; private set; }
    public string? MicrophonePath { get; private set; }
    public bool IsCapturing { get; private set; }

    /// <summary>(index, name) pairs for the microphone devices.</summary>
    public static List<(int Index, string Name)> GetMicrophoneDevices()
    {
        var results = new List<(int, string)>();
        try
        {
            // A device error ends enumeration early; the caller gets the devices listed so far,
            // possibly none.
            for (var index = 0; index < WaveInEvent.DeviceCount; index++)
            {
                var capabilities = WaveInEvent.GetCapabilities(index);
                results.Add((index, capabilities.ProductName));
            }
        }
        catch (Exception e) when (e is NAudio.MmException or DllNotFoundException or PlatformNotSupportedException)
        {
        }
        return results;
    }
    /// <summary>Opens the chosen tracks, each into its own WAV in <paramref name="directory"/>, in the device's
    /// own format, and starts the shared clock. A track whose device is missing or fails is left out and the
    /// other still records. Returns one message per track left out (empty when all started).</summary>
    public List<string> Start(string directory, bool systemAudio, bool microphone, int micDeviceIndex)
    {
        var problems = new List<string>();
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        if (systemAudio)
        {
            try
            {
                var loopback = new WasapiLoopbackCapture();
                _loopback = loopback;
                SystemAudioPath = Path.Combine(directory, $"BelneTor_{stamp}_sistem.wav");
                _systemTrack = new AlignedTrackWriter(SystemAudioPath, loopback.WaveFormat);
                loopback.DataAvailable += OnLoopbackData;
            }
            catch (Exception ex) when (IsDeviceFailure(ex))
            {
                problems.Add("Sistem sesi kaydedilemiyor: " + ex.Message);
                DropSystemTrack();
            }
        }
        if (microphone)
        {
            try
            {
                if (micDeviceIndex < 0 || micDeviceIndex >= WaveInEvent.DeviceCount)
                {
                    problems.Add("Mikrofon kaydedilemiyor: aygıt bulunamadı");
                }
                else
                {
                    var mic = new WaveInEvent { DeviceNumber = micDeviceIndex, WaveFormat = new WaveFormat(48000, 16, 1) };
                    _microphone = mic;
                    MicrophonePath = Path.Combine(directory, $"BelneTor_{stamp}_mikrofon.wav");
                    _micTrack = new AlignedTrackWriter(MicrophonePath, mic.WaveFormat);
                    mic.DataAvailable += OnMicData;
                }
            }
            catch (Exception ex) when (IsDeviceFailure(ex))
            {
                problems.Add("Mikrofon kaydedilemiyor: " + ex.Message);
                DropMicTrack();
            }
        }

        _clock.Restart();
        try { _loopback?.StartRecording(); }
        catch (Exception ex) when (IsDeviceFailure(ex))
        {
            problems.Add("Sistem sesi kaydedilemiyor: " + ex.Message);
            DropSystemTrack();
        }
        try { _microphone?.StartRecording(); }
        catch (Exception ex) when (IsDeviceFailure(ex))
        {
            problems.Add("Mikrofon kaydedilemiyor: " + ex.Message);
            DropMicTrack();
        }
        IsCapturing = _loopback != null || _microphone != null;
        return problems;
    }

    /// <summary>No device, a device in use, or no Windows audio stack at all (winmm/WASAPI missing).</summary>
    private static bool IsDeviceFailure(Exception ex) =>
        ex is NAudio.MmException or System.Runtime.InteropServices.COMException or NotSupportedException
            or DllNotFoundException or EntryPointNotFoundException or IOException or UnauthorizedAccessException;

    private void DropSystemTrack()
    {
        if (_loopback != null)
            _loopback.DataAvailable -= OnLoopbackData;
        _loopback?.Dispose();
        _loopback = null;
        _systemTrack?.Dispose();
        _systemTrack = null;
        TryDelete(SystemAudioPath);
        SystemAudioPath = null;
    }

    private void DropMicTrack()
    {
        if (_microphone != null)
            _microphone.DataAvailable -= OnMicData;
        _microphone?.Dispose();
        _microphone = null;
        _micTrack?.Dispose();
        _micTrack = null;
        TryDelete(MicrophonePath);
        MicrophonePath = null;
    }

    /// <summary>Freezes both tracks (ignored buffers) without losing the file handles; the shared clock stops too,
    /// so the paused span leaves no gap and the two tracks stay aligned.</summary>
    public void Pause()
    {
        lock (_lock)
        {
            _paused = true;
            // The flag and the clock change under the same lock, so a write never sees a running
            // clock while paused.
            _clock.Stop();
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            _paused = false;
            _clock.Start();
        }
    }

    private void OnLoopbackData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0 || _paused)
            return;
        lock (_lock)
            _systemTrack?.Write(e.Buffer, e.BytesRecorded, _clock.Elapsed, LoopbackGapThreshold);
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0 || _paused)
            return;
        lock (_lock)
            _micTrack?.Write(e.Buffer, e.BytesRecorded, _clock.Elapsed, MicGapThreshold);
    }

    /// <summary>Stops capturing and closes the WAV files, padding any trailing silence in both tracks to
    /// <paramref name="padTo"/> (defaults to the current elapsed time) so both tracks end on the same boundary.</summary>
    public void Stop(TimeSpan? padTo = null)
    {
        IsCapturing = false;

        if (_loopback is not null)
        {
            // Unsubscribe before stopping so buffers flushed by StopRecording never reach writers
            // about to close.
            _loopback.DataAvailable -= OnLoopbackData;
            try { _loopback.StopRecording(); }
            catch (InvalidOperationException) { }
            _loopback.Dispose();
            _loopback = null;
        }

        if (_microphone is not null)
        {
            _microphone.DataAvailable -= OnMicData;
            try { _microphone.StopRecording(); }
            catch (NAudio.MmException) { }
            _microphone.Dispose();
            _microphone = null;
        }

        lock (_lock)
        {
            _clock.Stop();
            // Both tracks are padded to the same finalTime so the files end together.
            var finalTime = padTo ?? _clock.Elapsed;
            _systemTrack?.PadTo(finalTime);
            _systemTrack?.Dispose();
            _systemTrack = null;
            _micTrack?.PadTo(finalTime);
            _micTrack?.Dispose();
            _micTrack = null;
        }
    }

    /// <summary>Deletes the captured WAV files from disk. Safe to call more than once or without any recording.</summary>
    public void Cleanup()
    {
        TryDelete(SystemAudioPath);
        TryDelete(MicrophonePath);
        SystemAudioPath = null;
        MicrophonePath = null;
    }

    private static void TryDelete(string? path)
    {
        if (path is null)
            return;
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // Dispose also deletes both WAV files, so anything that keeps a recording must take it
        // first.
        if (_disposed)
            return;
        _disposed = true;
        Stop();
        Cleanup();
    }

    /// <summary>Writes capture buffers into a WAV file, injecting silence (at most 64 KB at a time, so peak memory
    /// stays bounded) whenever the gap since the last write exceeds the threshold.</summary>
    private sealed class AlignedTrackWriter : IDisposable
    {
        /// <summary>
        /// Shared zero buffer, only ever read.
        /// </summary>
        private static readonly byte[] Silence = new byte[64 * 1024];
        private readonly WaveFileWriter _writer;
        private readonly WaveFormat _format;
        private long _bytesWritten;

        public AlignedTrackWriter(string path, WaveFormat format)
        {
            _format = format;
            _writer = new WaveFileWriter(path, format);
        }

        /// <summary>A buffer is stamped with the elapsed time at its END; its first byte is therefore
        /// (endTime - durationOfThisBuffer) into the timeline. Gap = where this buffer starts - bytes already
        /// on disk, which is exactly 0 for perfectly contiguous audio.</summary>
        public void Write(byte[] buffer, int count, TimeSpan endOfBuffer, TimeSpan gapThreshold)
        {
            // Example at 192,000 B/s: a 3,840-byte buffer stamped 1.020 s starts at byte 195,840 -
            // 3,840 = 192,000. If 192,000 bytes are already written the gap is 0; after 500 ms of
            // loopback silence it is 96,000 and that much silence is written first.
            var gap = BytesFor(endOfBuffer) - count - _bytesWritten;
            // Gaps under the threshold, and negative ones from early buffers, are not padded.
            if (gap > BytesFor(gapThreshold))
                WriteSilence(gap);
            _writer.Write(buffer, 0, count);
            _bytesWritten += count;
        }

        public void PadTo(TimeSpan duration)
        {
            var gap = BytesFor(duration) - _bytesWritten;
            if (gap > 0)
                WriteSilence(gap);
        }

        private long BytesFor(TimeSpan time)
        {
            var raw = (long)(time.TotalSeconds * _format.AverageBytesPerSecond);
            // Rounds down to a whole sample frame, e.g. 1,001 bytes with BlockAlign 4 gives 1,000,
            // so padding never splits a frame.
            return raw - raw % _format.BlockAlign;
        }

        private void WriteSilence(long bytes)
        {
            // Padding must end on a frame boundary too, or every later sample would be misaligned.
            bytes -= bytes % _format.BlockAlign;
            while (bytes > 0)
            {
                var chunk = (int)Math.Min(bytes, Silence.Length);
                _writer.Write(Silence, 0, chunk);
                _bytesWritten += chunk;
                bytes -= chunk;
            }
        }

        public void Dispose() => _writer.Dispose();
    }
}
