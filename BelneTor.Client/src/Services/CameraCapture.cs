/*
 * Runs FFmpeg as a child process that captures a DirectShow camera, or a lavfi test pattern,
 * scales it to 360 lines at 15 fps and writes MJPEG to stdout. Start launches the process and
 * drains stderr asynchronously into a bounded tail buffer. A background thread then reads stdout
 * through MjpegSplitter and raises FrameReady once per image. If stdout ends without Dispose
 * having set _stopping, the reader waits briefly for exit and raises Faulted with a message
 * classified from that tail. Separate static methods run FFmpeg's dshow device listing and parse
 * its stderr into CameraDevice entries.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneTor.Client.Services;

/// <summary>
/// Records one video device through FFmpeg's dshow demuxer and re-publishes its
/// MJPEG elementary stream in-process (<see cref="MjpegSplitter"/>).
/// </summary>
public sealed partial class CameraCapture : IDisposable
{
    public const int FrameHeight = 360;
    public const int Fps = 15;
    /// <summary>
    /// Cap on retained stderr. Older text is cut from the front, so failure classification sees
    /// only the most recent output.
    /// </summary>
    private const int StderrTailChars = 2000;

    private readonly string _ffmpegPath;
    /// <summary>
    /// 0 until Start runs, then 1. Start may succeed only once per instance.
    /// </summary>
    private int _started;
    private Process? _process;
    private Thread? _reader;
    /// <summary>
    /// Written by Dispose on another thread and read by the reader thread, so a user stop
    /// suppresses Faulted.
    /// </summary>
    private volatile bool _stopping;
    private readonly StringBuilder _stderr = new();

    public CameraCapture(string ffmpegPath, CameraDevice device)
    {
        _ffmpegPath = ffmpegPath;
        Device = device;
    }

    public CameraDevice Device { get; }

    /// <summary>
    /// Fires on the reader thread with one SOI..EOI MJPEG image in its own array.
    /// </summary>
    public event Action<byte[]>? FrameReady;

    /// <summary>Unexpected stop: the device disappeared, was grabbed by another
    /// application, or FFmpeg failed. A user-initiated Dispose never raises it.</summary>
    public event Action<string>? Faulted;

    public void Start()
    {
        // Exchange returns the previous value, so a second or concurrent call sees 1 and throws
        // before any process is created.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            throw new InvalidOperationException("Camera capture already started");

        var psi = NewStartInfo(_ffmpegPath);
        // Only capture redirects stdout; ListDevicesAsync reads stderr alone.
        psi.RedirectStandardOutput = true;
        foreach (var arg in BuildArguments(Device))
            psi.ArgumentList.Add(arg);

        var process = new Process { StartInfo = psi };
        // The read loop stays synchronous; FFmpeg's stderr drains on a pool thread.
        // Keep only the tail for the failure message.
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            lock (_stderr)
            {
                _stderr.AppendLine(e.Data);
                // Example: at 2100 characters the first 100 are removed, keeping 2000. The cut can
                // fall mid-line, so the first kept line may be partial.
                if (_stderr.Length > StderrTailChars)
                    _stderr.Remove(0, _stderr.Length - StderrTailChars);
            }
        };
        process.Start();
        // Asynchronous stderr reading can only begin once the process has started.
        process.BeginErrorReadLine();
        // Assigned before the reader thread starts, because ReadLoop dereferences it without a
        // null check.
        _process = process;

        // A background thread does not keep the application alive on exit.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "BelneTor camera" };
        _reader.Start();
    }

    /// <summary>
    /// Input options are order-sensitive: -rtbufsize must precede the -i it applies to.
    /// </summary>
    public static List<string> BuildArguments(CameraDevice device)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };

        if (device.IsTestPattern)
        {
            // -re paces the synthetic source at its native rate instead of generating frames as
            // fast as possible.
            args.AddRange(["-re", "-f", "lavfi", "-i",
                $"testsrc2=size=640x{FrameHeight}:rate={Fps}"]);
        }
        else
        {
            // A 32 MB real-time buffer for the dshow input. It sits before -i so that it applies
            // to this input.
            args.AddRange(["-f", "dshow", "-rtbufsize", "32M", "-i", "video=" + device.InputName]);
        }

        // Scale to a fixed height and frame rate and re-encode as MJPEG on stdout.
        args.AddRange(["-an", "-sn", "-vf",
            $"scale=-2:{FrameHeight}:flags=bicubic,fps={Fps},format=yuvj420p",
            "-c:v", "mjpeg", "-q:v", "6", "-f", "image2pipe", "pipe:1"]);
        return args;
    }

    private void ReadLoop()
    {
        var process = _process!;
        // Frames above 256 KiB are dropped by the splitter. A 64 KiB read may hold part of a frame
        // or several frames, and the splitter keeps state between Push calls.
        var splitter = new MjpegSplitter(maxFrameBytes: 256 * 1024);
        var buffer = new byte[64 * 1024];
        try
        {
            var stdout = process.StandardOutput.BaseStream;
            while (!_stopping)
            {
                var read = stdout.Read(buffer, 0, buffer.Length);
                // Zero bytes means FFmpeg closed stdout, either by exiting or by being killed.
                if (read <= 0) break;
                // Each frame arrives as a new array. Handlers run on this thread, so a slow
                // handler delays the next read.
                splitter.Push(buffer.AsSpan(0, read), frame => FrameReady?.Invoke(frame));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The stdout stream was closed; handled below.
        }
        // Dispose sets _stopping before killing, so the end of stream it causes returns here
        // without raising Faulted.
        if (_stopping) return;

        // Gives FFmpeg up to two seconds to exit and emit its last error lines before the tail is
        // read.
        try { process.WaitForExit(2000); }
        catch (InvalidOperationException) { }
        Faulted?.Invoke(DescribeFailure());
    }

    private string DescribeFailure()
    {
        string stderr;
        lock (_stderr) stderr = _stderr.ToString();
        // Matched FFmpeg error texts map to fixed messages: first a missing or enumerable device,
        // then a device that could not be opened.
        if (stderr.Contains("Could not find video device", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("Could not enumerate", StringComparison.OrdinalIgnoreCase))
            return "Kamera bulunamadı veya çıkarıldı";
        if (stderr.Contains("Could not run graph", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("I/O error", StringComparison.OrdinalIgnoreCase))
            return "Kamera açılamadı; başka bir uygulama kullanıyor olabilir";
        // Otherwise the last non-empty trimmed line is used, capped at 160 characters. Empty
        // stderr yields the bare generic message.
        var detail = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "";
        if (detail.Length > 160) detail = detail[..160];
        return detail.Length > 0 ? "Kamera durdu: " + detail : "Kamera durdu";
    }

    /// <summary>Upper bound for FFmpeg's device listing.</summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(10);

    public static async Task<IReadOnlyList<CameraDevice>> ListDevicesAsync(
        string ffmpegPath, CancellationToken ct = default)
    {
        var psi = NewStartInfo(ffmpegPath);
        // The listing is written to stderr, so the exit code is never checked and only stderr is
        // parsed.
        foreach (var arg in new[] { "-hide_banner", "-list_devices", "true",
                                    "-f", "dshow", "-i", "dummy" })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg başlatılamadı");
        // Reading stderr starts before the wait, so the pipe keeps draining while the process
        // runs.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the 10-second limit ends the wait. The process is then
        // killed and the OperationCanceledException is rethrown.
        timeout.CancelAfter(ListTimeout);
        try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
        return ParseDeviceList(await stderr.ConfigureAwait(false));
    }

    /// <summary>
    /// Parses FFmpeg's dshow device list. A video device's following "Alternative
    /// name" line replaces its input name.
    /// </summary>
    public static IReadOnlyList<CameraDevice> ParseDeviceList(string text)
    {
        var devices = new List<CameraDevice>();
        var current = "";
        var sawVideoDevice = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Contains("DirectShow video devices", StringComparison.Ordinal))
            {
                current = "video";
                continue;
            }
            if (line.Contains("DirectShow audio devices", StringComparison.Ordinal))
            {
                current = "audio";
                continue;
            }
            // An alternative name applies only while the latest device line was a video device.
            // After an audio device, sawVideoDevice is false and the line is ignored.
            if (AlternativeNameRegex().Match(line) is { Success: true } alt)
            {
                if (sawVideoDevice && devices.Count > 0)
                    devices[^1] = devices[^1] with { InputName = alt.Groups["alt"].Value };
                continue;
            }
            // Example: `[x] "Cam A" (video)` yields name "Cam A" and kind "video". Lines with no
            // quoted name after a closing bracket are skipped.
            if (DeviceRegex().Match(line) is not { Success: true } m) continue;
            // A line's own "(video)" / "(audio)" tag wins over the section heading.
            sawVideoDevice = (m.Groups["kind"].Success ? m.Groups["kind"].Value : current)
                .Contains("video", StringComparison.Ordinal);
            if (!sawVideoDevice) continue;
            var name = m.Groups["name"].Value;
            // The display name is cleaned, while the raw name stays the input name until an
            // alternative name replaces it.
            devices.Add(new CameraDevice(CleanName(name), name));
        }
        // Duplicates by input name keep their first entry.
        return devices.DistinctBy(d => d.InputName, StringComparer.Ordinal).ToList();
    }

    private static string CleanName(string name)
    {
        var clean = new StringBuilder(Math.Min(name.Length, 80));
        foreach (var c in name)
        {
            // Names stop at 80 characters. A name made only of control characters falls back to
            // the default label.
            if (clean.Length >= 80) break;
            if (!char.IsControl(c)) clean.Append(c);
        }
        return clean.Length > 0 ? clean.ToString() : "Kamera";
    }

    /// <summary>
    /// Bounded quantifiers limit names to 256 characters and the kind tag to 32 characters of
    /// lowercase letters, commas and spaces.
    /// </summary>
    [GeneratedRegex(@"\]\s+""(?<name>[^""]{1,256})""(?:\s+\((?<kind>[a-z, ]{1,32})\))?\s*$")]
    private static partial Regex DeviceRegex();

    [GeneratedRegex(@"Alternative name\s+""(?<alt>[^""]{1,512})""\s*$")]
    private static partial Regex AlternativeNameRegex();

    private static ProcessStartInfo NewStartInfo(string ffmpegPath) => new()
    {
        FileName = ffmpegPath,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        // Device names may contain non-ASCII characters.
        StandardErrorEncoding = Encoding.UTF8,
    };

    private static void TryKill(Process process)
    {
        // Kills the whole process tree. Exceptions from an already-exited process or a refused
        // kill are ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Dispose()
    {
        // Set before the kill so the reader treats the resulting end of stream as a user stop.
        _stopping = true;
        // Without a prior Start, _process is null and Dispose does nothing further.
        if (_process is { } p)
        {
            TryKill(p);
            // The reader gets at most two seconds to finish before the process object is disposed.
            _reader?.Join(TimeSpan.FromSeconds(2));
            p.Dispose();
        }
    }
}
