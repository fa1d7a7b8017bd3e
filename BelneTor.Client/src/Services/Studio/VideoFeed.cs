using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// A video file played as a studio source: one FFmpeg process decodes it in real time to BGRA
/// frames (fitted inside the output size), a second one, when the source's audio is on, to
/// 48 kHz stereo float for a mixer input. The newest frame is kept for the engine.
/// </summary>
public sealed partial class VideoFeed : IDisposable
{
    public static readonly IReadOnlyList<string> Extensions = [".mp4", ".mkv", ".mov", ".webm", ".avi", ".flv"];

    private readonly List<Process> _processes = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private StudioBitmap? _latest;
    private volatile string? _error;

    /// <summary>Null when the file can be used as a video source, else the reason.</summary>
    public static string? Validate(string path)
    {
        if (!Extensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant()))
            return "Video MP4, MKV, MOV, WEBM, AVI veya FLV olmalı";
        if (!StudioImageCache.IsLocalPath(path))
            return "Ağ yolundaki videolar desteklenmiyor; dosyayı bilgisayara kopyalayın";
        var info = new FileInfo(path);
        if (!info.Exists || info.Length == 0) return "Video dosyası okunamadı";
        return null;
    }

    public VideoFeed(string ffmpeg, string path, int maxWidth, int maxHeight, int fps, bool loop, StudioAudioInput? audio)
    {
        Path = path;
        Loop = loop;
        Audio = audio;
        // "-re" makes FFmpeg read the file at its own frame rate, so frames come out in real time
        // instead of as fast as it can decode. Video and audio share these input arguments, so
        // both follow the same loop setting.
        var input = new List<string> { "-hide_banner", "-nostdin", "-re" };
        // With "-stream_loop -1" the input repeats without end, so the readers never reach the end
        // of the stream on their own.
        if (loop) input.AddRange(["-stream_loop", "-1"]);
        input.AddRange(["-i", path]);
        var video = Start(ffmpeg, [.. input, "-an", "-vf",
            $"scale={maxWidth}:{maxHeight}:force_original_aspect_ratio=decrease,fps={fps}",
            "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);
        // If the video process does not start, no audio process is started either, and Error holds
        // the reason.
        if (video == null) return;
        _ = Task.Run(() => ReadVideoAsync(video));
        if (audio != null && Start(ffmpeg, [.. input, "-vn", "-f", "f32le", "-ar", "48000", "-ac", "2", "pipe:1"]) is { } sound)
            _ = Task.Run(() => ReadAudioAsync(sound, audio));
    }

    public string Path { get; }
    public bool Loop { get; }
    public StudioAudioInput? Audio { get; }
    public string? Error => _error;

    /// <summary>The newest decoded frame, or null before the first.</summary>
    public StudioBitmap? Latest
    {
        get { lock (_lock) return _latest; }
    }

    private Process? Start(string ffmpeg, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        try
        {
            var process = Process.Start(info);
            if (process != null) _processes.Add(process);
            return process;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _error = "Video oynatılamadı: " + ex.Message;
            return null;
        }
    }

    private async Task ReadVideoAsync(Process process)
    {
        try
        {
            // The output size is what FFmpeg reports for its rawvideo stream.
            int width = 0, height = 0;
            string? line;
            var tail = "";
            // FFmpeg describes its streams on stderr before it writes any frames. Reading stops at
            // the first rawvideo size line. tail keeps the last line read, so a failure can show
            // FFmpeg's own last message.
            while ((line = await process.StandardError.ReadLineAsync(_cts.Token)) != null)
            {
                tail = line;
                if (OutputSize().Match(line) is { Success: true } m)
                {
                    width = int.Parse(m.Groups[1].Value);
                    height = int.Parse(m.Groups[2].Value);
                    break;
                }
            }
            if (width <= 0 || height <= 0)
            {
                _error = "Video açılamadı: " + tail;
                return;
            }
            // Stderr is drained in the background so FFmpeg is not held up on a full stderr pipe
            // while frames are read.
            _ = process.StandardError.ReadToEndAsync(_cts.Token);
            var stream = process.StandardOutput.BaseStream;
            while (!_cts.IsCancellationRequested)
            {
                // A new array is used for each frame because the previous one now belongs to the
                // StudioBitmap that Latest hands out. For example, 1280x720 gives 1280*720*4 =
                // 3,686,400 bytes.
                var frame = new byte[width * height * 4];
                await stream.ReadExactlyAsync(frame, _cts.Token);
                // Every alpha byte is set to 255, so each frame is fully opaque whatever FFmpeg
                // wrote there.
                for (int i = 3; i < frame.Length; i += 4) frame[i] = 255;
                lock (_lock) _latest = new StudioBitmap(width, height, frame, true);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // end of the file (no loop) or disposal
        }
    }

    private async Task ReadAudioAsync(Process process, StudioAudioInput input)
    {
        _ = process.StandardError.ReadToEndAsync(_cts.Token);
        // 960 stereo frames is 20 ms at 48 kHz: 960*2 floats, or 7,680 bytes, per read.
        var bytes = new byte[960 * 2 * sizeof(float)];
        var samples = new float[960 * 2];
        try
        {
            var stream = process.StandardOutput.BaseStream;
            while (!_cts.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(bytes, _cts.Token);
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                input.Write(samples);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// This matches the output stream line, e.g. "Video: rawvideo (BGRA / 0x41524742), bgra,
    /// 1280x720". The lazy ".*?" takes the first WxH that follows ", ".
    /// </summary>
    [GeneratedRegex(@"Video: rawvideo.*?, (\d+)x(\d+)")]
    private static partial Regex OutputSize();

    public void Dispose()
    {
        // Cancelling first makes the reader loops stop awaiting before their processes are killed.
        _cts.Cancel();
        foreach (var process in _processes)
        {
            // A process can exit between the HasExited check and Kill, which is why
            // InvalidOperationException is caught.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
