using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneTor.Client.Services;

/// <summary>
/// Recording sink that pipes raw BGRA frames into an FFmpeg process, which crops, scales, draws the overlay
/// text/logo and encodes. The static side holds what the recorder, camera and studio share: finding or
/// downloading FFmpeg, the codec arguments, the output size and the final audio/video mux.
/// </summary>
public sealed partial class FfmpegRecorder : IVideoFrameSink
{
    private const int StderrTailChars = 2000;
    /// <summary>H.264 encoders (NVENC) and most players stop at 4096 pixels per side.</summary>
    private const int H264MaxSide = 4096;
    private const int OverlayMargin = 16;
    private const string ReleaseBase = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";
    private const string ReleaseZip = "ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>Where <see cref="DownloadFfmpegAsync"/> puts FFmpeg; <see cref="FindFfmpeg"/> looks here first.</summary>
    private static readonly string AppFfmpegDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor", "ffmpeg");
    private static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    private readonly string _ffmpegPath;
    private readonly RecordingFilterOptions _filters;
    private readonly string _codec;
    private readonly int _bitrateKbps;
    private readonly string _quality;
    private readonly StringBuilder _stderr = new();
    private Process? _process;
    private Stream? _stdin;
    private int _width, _height;
    private int _frameCount;
    private volatile string? _error;

    public FfmpegRecorder(string ffmpegPath, RecordingFilterOptions filters, string codec, int bitrateKbps, string quality)
    {
        _ffmpegPath = ffmpegPath;
        _filters = filters;
        _codec = codec;
        _bitrateKbps = bitrateKbps;
        _quality = quality;
    }

    public int FrameCount => Volatile.Read(ref _frameCount);
    public string FilePath { get; private set; } = "";
    public bool IsHealthy => _error == null;
    public string LastError => _error ?? "";

    /// <summary>Starts FFmpeg for frames of exactly <paramref name="width"/>×<paramref name="height"/>.
    /// False when FFmpeg cannot be started; <see cref="LastError"/> says why.</summary>
    public bool Start(string path, int width, int height, int fps)
    {
        FilePath = path;
        _width = width;
        _height = height;
        var psi = NewStartInfo(_ffmpegPath);
        psi.RedirectStandardInput = true;
        foreach (var arg in BuildArguments(path, width, height, fps))
            psi.ArgumentList.Add(arg);
        var process = new Process { StartInfo = psi };
        process.ErrorDataReceived += (_, e) => AppendTail(_stderr, e.Data);
        try { process.Start(); }
        catch (Win32Exception ex)
        {
            process.Dispose();
            _error = "FFmpeg başlatılamadı: " + ex.Message;
            return false;
        }
        process.BeginErrorReadLine();
        _stdin = process.StandardInput.BaseStream;
        _process = process;
        return true;
    }

    private List<string> BuildArguments(string path, int width, int height, int fps)
    {
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{width}x{height}",
            "-r", fps.ToString(CultureInfo.InvariantCulture), "-i", "pipe:0",
        };
        if (HasLogo(_filters))
            args.AddRange(["-i", _filters.OverlayLogoPath]);
        args.AddRange(["-filter_complex", BuildFilterGraph(width, height, _filters, _codec), "-map", "[v]"]);
        args.AddRange(BuildCodecArgs(_codec, _bitrateKbps, _quality, fps));
        args.AddRange(["-pix_fmt", "yuv420p", path]);
        return args;
    }

    public void WriteFrame(byte[] bgraData, int width, int height)
    {
        if (_error != null || _stdin == null)
            return;
        if (width != _width || height != _height)
        {
            _error = $"Kare boyutu değişti: {width}×{height}, beklenen {_width}×{_height}";
            return;
        }
        try
        {
            _stdin.Write(bgraData, 0, width * height * 4);
            Interlocked.Increment(ref _frameCount);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A broken pipe means FFmpeg exited; its own last words say more than the pipe error.
            _error = "FFmpeg durdu: " + LastLine(_stderr, ex.Message);
        }
    }

    /// <summary>Closes FFmpeg's input and waits for it to finish the file. Call after the last WriteFrame.</summary>
    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process == null)
            return;
        try { _stdin?.Close(); }
        catch (IOException) { }
        if (!process.WaitForExit(TimeSpan.FromSeconds(60)))
        {
            TryKill(process);
            _error ??= "FFmpeg zamanında kapanmadı";
        }
        else
        {
            // The parameterless wait also drains the asynchronous stderr reader.
            process.WaitForExit();
            if (process.ExitCode != 0)
                _error ??= "FFmpeg hata verdi: " + LastLine(_stderr, $"çıkış kodu {process.ExitCode}");
        }
        process.Dispose();
    }

    // ── Filters ─────────────────────────────────────────────────────────────

    /// <summary>The crop rectangle (x, y, w, h): the edge crops, then a centred crop to the aspect ratio.
    /// Crops that leave nothing are ignored. Same rule as the recorder page's live preview.</summary>
    public static (int X, int Y, int Width, int Height) ComputeCropRect(int width, int height, RecordingFilterOptions f)
    {
        int x = Math.Max(0, f.CropLeft), y = Math.Max(0, f.CropTop);
        int w = width - x - Math.Max(0, f.CropRight);
        int h = height - y - Math.Max(0, f.CropBottom);
        if (w <= 0 || h <= 0)
            return (0, 0, width, height);
        var (arW, arH) = f.AspectRatio switch
        {
            "16:9" => (16, 9),
            "1:1" => (1, 1),
            "4:5" => (4, 5),
            "9:16" => (9, 16),
            "4:3" => (4, 3),
            _ => (0, 0),
        };
        if (arW > 0)
        {
            double ratio = (double)arW / arH;
            // The wider side is trimmed to fit the ratio, rounded down to even.
            int nw = (double)w / h > ratio ? (int)(h * ratio) : w;
            int nh = (double)w / h > ratio ? h : (int)(w / ratio);
            nw = nw / 2 * 2;
            nh = nh / 2 * 2;
            if (nw > 0 && nh > 0)
            {
                x += (w - nw) / 2;
                y += (h - nh) / 2;
                w = nw;
                h = nh;
            }
        }
        return (x, y, Math.Max(2, w), Math.Max(2, h));
    }

    /// <summary>FFmpeg filter graph from input 0 (frames) and optional input 1 (logo) to [v].</summary>
    private static string BuildFilterGraph(int width, int height, RecordingFilterOptions f, string codec)
    {
        var (cx, cy, cw, ch) = ComputeCropRect(width, height, f);
        var (ow, oh, _) = ComputeOutputSize(cw, ch, f.TargetHeight, codec);
        var graph = new StringBuilder($"[0:v]crop={cw}:{ch}:{cx}:{cy}");
        if (ow != cw || oh != ch)
            graph.Append($",scale={ow}:{oh}:flags=bicubic");

        int logoW = 0, logoH = 0;
        if (HasLogo(f))
        {
            // The logo's longer side becomes OverlayLogoSize, keeping its proportions.
            double s = (double)f.OverlayLogoSize / Math.Max(f.OverlayLogoSourceWidth, f.OverlayLogoSourceHeight);
            logoW = Math.Max(2, (int)(f.OverlayLogoSourceWidth * s) & ~1);
            logoH = Math.Max(2, (int)(f.OverlayLogoSourceHeight * s) & ~1);
        }

        if (f.OverlayText.Length > 0)
        {
            var (x, y) = Place(f.OverlayPosition, "w", "h", "tw", "th");
            // Text next to a logo in the same corner sits beside it vertically: above it at the bottom,
            // below it at the top.
            if (logoH > 0 && f.OverlayPosition.StartsWith("bottom", StringComparison.Ordinal))
                y += $"-{logoH + 8}";
            else if (logoH > 0 && f.OverlayPosition.StartsWith("top", StringComparison.Ordinal))
                y += $"+{logoH + 8}";
            graph.Append(",drawtext=");
            if (OperatingSystem.IsWindows())
            {
                var font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
                graph.Append("fontfile=").Append(EscapeGraph(EscapeOption(font.Replace('\\', '/')))).Append(':');
            }
            graph.Append("expansion=none:text=").Append(EscapeGraph(EscapeOption(f.OverlayText)))
                 .Append($":fontsize={f.OverlayFontSize}:fontcolor=white:borderw=2:bordercolor=black@0.6:x={x}:y={y}");
        }

        if (logoW == 0)
            return graph.Append("[v]").ToString();
        var (lx, ly) = Place(f.OverlayPosition, "W", "H", "w", "h");
        return graph.Append($"[base];[1:v]scale={logoW}:{logoH}[logo];[base][logo]overlay=x={lx}:y={ly}[v]").ToString();
    }

    private static bool HasLogo(RecordingFilterOptions f) =>
        f.OverlayLogoPath.Length > 0 && f.OverlayLogoSourceWidth > 0 && f.OverlayLogoSourceHeight > 0;

    /// <summary>FFmpeg expressions for an item of size (iw, ih) in a frame of size (fw, fh) at the position.</summary>
    private static (string X, string Y) Place(string position, string fw, string fh, string iw, string ih)
    {
        int m = OverlayMargin;
        string x = position switch
        {
            "top-left" or "bottom-left" => $"{m}",
            "center" => $"({fw}-{iw})/2",
            _ => $"{fw}-{iw}-{m}",
        };
        string y = position switch
        {
            "top-left" or "top-right" => $"{m}",
            "center" => $"({fh}-{ih})/2",
            _ => $"{fh}-{ih}-{m}",
        };
        return (x, y);
    }

    /// <summary>First escaping level: a filter option's value.</summary>
    private static string EscapeOption(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'").Replace(":", "\\:");

    /// <summary>Second escaping level: the filter graph around the option.</summary>
    private static string EscapeGraph(string value) => GraphSpecial().Replace(value, @"\$0");

    [GeneratedRegex(@"[\\'\[\],;]")]
    private static partial Regex GraphSpecial();

    // ── Shared helpers ──────────────────────────────────────────────────────

    /// <summary>The downloaded copy first, then the PATH; null when there is none.</summary>
    public static string? FindFfmpeg()
    {
        var own = Path.Combine(AppFfmpegDir, ExeName);
        if (File.Exists(own))
            return own;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim('"'), ExeName);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>Downloads the BtbN Windows build, checks it against the release's SHA-256 list and unpacks
    /// ffmpeg.exe into the app folder. Returns its path, or null after reporting the failure through
    /// <paramref name="status"/> (which may be called off the UI thread).</summary>
    public static async Task<string?> DownloadFfmpegAsync(Action<string> status)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Only a Windows build is published for download; other systems take FFmpeg from their packages.
            var installed = FindFfmpeg();
            status(installed != null
                ? "FFmpeg sistemde kurulu: " + installed
                : "FFmpeg bu sistemde paket yöneticisiyle kurulur (ör. sudo apt install ffmpeg)");
            return installed;
        }

        var zipPath = Path.Combine(AppFfmpegDir, "ffmpeg-download.zip");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            status("FFmpeg sağlama listesi alınıyor…");
            var sums = await http.GetStringAsync(ReleaseBase + "checksums.sha256").ConfigureAwait(false);
            var expected = sums.Split('\n')
                .Select(line => line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(p => p.Length == 2 && p[1].TrimStart('*') == ReleaseZip)?[0];
            if (expected == null)
            {
                status("FFmpeg indirilemedi: sağlama değeri bulunamadı");
                return null;
            }

            Directory.CreateDirectory(AppFfmpegDir);
            string actual;
            using (var response = await http.GetAsync(ReleaseBase + ReleaseZip, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var target = File.Create(zipPath);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long done = 0;
                int read, shownPercent = -1;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    int percent = total > 0 ? (int)(done * 100 / total) : 0;
                    if (percent != shownPercent)
                    {
                        shownPercent = percent;
                        status(total > 0 ? $"FFmpeg indiriliyor… %{percent}" : $"FFmpeg indiriliyor… {done / 1048576} MB");
                    }
                }
                actual = Convert.ToHexString(sha.GetHashAndReset());
            }
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipPath);
                status("FFmpeg doğrulanamadı: SHA-256 uyuşmuyor");
                return null;
            }

            status("FFmpeg açılıyor…");
            var exePath = Path.Combine(AppFfmpegDir, ExeName);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(ExeName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    status("FFmpeg indirilemedi: arşivde ffmpeg.exe yok");
                    return null;
                }
                entry.ExtractToFile(exePath, overwrite: true);
            }
            File.Delete(zipPath);
            return exePath;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException
                                       or UnauthorizedAccessException or InvalidDataException)
        {
            status("FFmpeg indirilemedi: " + ex.Message);
            return null;
        }
    }

    /// <summary>Encoder arguments for a codec tag ("libx264", "*_nvenc"), a bitrate cap and a quality tag
    /// ("low", "medium", "high"). Key frames every two seconds.</summary>
    public static IEnumerable<string> BuildCodecArgs(string codec, int bitrateKbps, string quality, int fps)
    {
        int level = quality switch { "low" => 28, "medium" => 23, _ => 19 };
        var kbps = Math.Clamp(bitrateKbps, 500, 200_000);
        var gop = Math.Max(1, fps * 2).ToString(CultureInfo.InvariantCulture);
        if (codec.EndsWith("_nvenc", StringComparison.Ordinal))
            return ["-c:v", codec, "-preset", "p4", "-rc", "vbr", "-cq", level.ToString(CultureInfo.InvariantCulture),
                    "-b:v", $"{kbps}k", "-maxrate", $"{kbps}k", "-bufsize", $"{kbps * 2}k", "-g", gop];
        // Anything but NVENC encodes with libx264 at a constant quality under the bitrate cap.
        return ["-c:v", "libx264", "-preset", "veryfast", "-crf", level.ToString(CultureInfo.InvariantCulture),
                "-maxrate", $"{kbps}k", "-bufsize", $"{kbps * 2}k", "-g", gop];
    }

    /// <summary>Output size for a source and a target height (0 = the source's). Sides are even; H.264 codecs
    /// are scaled down to 4096 pixels per side, which sets CodecLimited.</summary>
    public static (int Width, int Height, bool CodecLimited) ComputeOutputSize(int srcW, int srcH, int targetHeight, string codec)
    {
        double h = targetHeight > 0 ? targetHeight : srcH;
        double w = srcW * h / srcH;
        bool limited = false;
        if ((codec == "libx264" || codec.StartsWith("h264", StringComparison.Ordinal)) && Math.Max(w, h) > H264MaxSide)
        {
            double s = H264MaxSide / Math.Max(w, h);
            w *= s;
            h *= s;
            limited = true;
        }
        return (Math.Max(2, (int)Math.Round(w) & ~1), Math.Max(2, (int)Math.Round(h) & ~1), limited);
    }

    /// <summary>Copies the video into <paramref name="output"/> (container from its extension) and adds the
    /// audio files, mixed into one AAC track. Ok is false with FFmpeg's last error line as Detail.</summary>
    public static async Task<(bool Ok, string? Detail)> MuxAsync(
        string video, List<string> audioFiles, string output, int audioKbps, CancellationToken ct)
    {
        var ffmpeg = FindFfmpeg();
        if (ffmpeg == null)
            return (false, "FFmpeg bulunamadı");
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", video };
        foreach (var audio in audioFiles)
            args.AddRange(["-i", audio]);
        args.AddRange(["-map", "0:v", "-c:v", "copy"]);
        if (audioFiles.Count == 1)
            args.AddRange(["-map", "1:a"]);
        else if (audioFiles.Count > 1)
        {
            var inputs = string.Concat(Enumerable.Range(1, audioFiles.Count).Select(i => $"[{i}:a]"));
            args.AddRange(["-filter_complex", $"{inputs}amix=inputs={audioFiles.Count}:duration=longest:normalize=0[a]", "-map", "[a]"]);
        }
        if (audioFiles.Count > 0)
            args.AddRange(["-c:a", "aac", "-b:a", $"{Math.Clamp(audioKbps, 32, 512)}k"]);
        if (output.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["-movflags", "+faststart"]);
        args.Add(output);

        var psi = NewStartInfo(ffmpeg);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg başlatılamadı");
            var stderr = process.StandardError.ReadToEndAsync(ct);
            try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                TryKill(process);
                return (false, "İptal edildi");
            }
            var text = await stderr.ConfigureAwait(false);
            return process.ExitCode == 0 ? (true, null) : (false, LastLine(new StringBuilder(text), $"çıkış kodu {process.ExitCode}"));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return (false, ex.Message);
        }
    }

    private static ProcessStartInfo NewStartInfo(string ffmpegPath) => new()
    {
        FileName = ffmpegPath,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        StandardErrorEncoding = Encoding.UTF8,
    };

    private static void AppendTail(StringBuilder tail, string? line)
    {
        if (string.IsNullOrEmpty(line))
            return;
        lock (tail)
        {
            tail.AppendLine(line);
            if (tail.Length > StderrTailChars)
                tail.Remove(0, tail.Length - StderrTailChars);
        }
    }

    private static string LastLine(StringBuilder tail, string fallback)
    {
        string text;
        lock (tail)
            text = tail.ToString();
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? fallback;
    }

    private static void TryKill(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }
}
