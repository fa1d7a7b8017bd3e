using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BelneTor.Capture;
using BelneTor.Client.Services;
using Xunit;

namespace BelneTor.Tests.Recorder;

/// <summary>Screen recorder, AVI writer, camera test pattern and microphone encoder, on the X display that
/// DISPLAY names and with Debian's ffmpeg/ffprobe.</summary>
public sealed class RecorderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belnetor-rec-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Fails the test with a plain message when ffmpeg cannot be found.
    /// </summary>
    private static string Ffmpeg => FfmpegRecorder.FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg is not installed");

    /// <summary>
    /// The sink starts before the session, so the first captured frame has somewhere to go.
    /// startSink receives the session so it can read the capture size. A fault is checked only
    /// after StopAsync has returned.
    /// </summary>
    private static async Task<(RecordingStats Stats, TimeSpan Elapsed)> RecordAsync(IVideoFrameSink sink, Func<ScreenRecordingSession, Task> during,
        Func<ScreenRecordingSession, bool> startSink)
    {
        var capture = ScreenCaptureFactory.Create();
        Assert.True(capture.Initialize(0), capture.LastError);
        // Ten frames a second, so one frame per 100 ms.
        var session = new ScreenRecordingSession(capture, sink, 10, new CursorCompositor { RingsOnCtrl = true });
        string? fault = null;
        session.Faulted += e => fault = e;
        Assert.True(startSink(session), sink.LastError);
        session.Start();
        await during(session);
        var stats = await session.StopAsync();
        Assert.Null(fault);
        return (stats, session.Elapsed);
    }

    [Fact]
    public async Task ScreenIsRecordedThroughFfmpegWithCropAndText()
    {
        var filters = new RecordingFilterOptions
        {
            CropLeft = 100, CropTop = 40, CropRight = 180, CropBottom = 80,
            OverlayText = "Kayıt: 'deneme' [1], a;b 100%",
        };
        var path = Path.Combine(_dir, "screen.mkv");
        var sink = new FfmpegRecorder(Ffmpeg, filters, "libx264", 4000, "medium");
        // Records the size handed to the sink, which the crop check later uses.
        var captured = (Width: 0, Height: 0);
        var (stats, elapsed) = await RecordAsync(sink, async session =>
        {
            // About two seconds; longer only on a machine too busy to grab five frames in that time.
            var wall = Stopwatch.StartNew();
            while ((session.Elapsed < TimeSpan.FromSeconds(2) || session.FramesWritten < 5) && wall.Elapsed < TimeSpan.FromSeconds(30))
                await Task.Delay(50);
        }, s => sink.Start(path, (captured = (s.Width, s.Height)).Width, s.Height, 10));

        Assert.Null(stats.Error);
        var probe = Probe(path);
        // The crop takes 280×120 off the captured screen; H.264 sides are even.
        Assert.Equal(((captured.Width - 280) & ~1, (captured.Height - 120) & ~1), (probe.Width, probe.Height));
        // One frame per tenth of a second recorded; fewer only when the machine is slow.
        Assert.Equal(stats.FramesWritten, probe.Frames);
        Assert.InRange(probe.Frames, 5, elapsed.TotalSeconds * 10 + 1);

        // The stop path then muxes the system and microphone WAVs in; here the test makes them.
        var wavs = new List<string>();
        foreach (var name in new[] { "system.wav", "mic.wav" })
        {
            wavs.Add(Path.Combine(_dir, name));
            // At 48 kHz, 16-bit stereo takes 4 bytes per frame, so 48000 × 4 bytes is one second
            // of silence.
            using var wav = new NAudio.Wave.WaveFileWriter(wavs[^1], new NAudio.Wave.WaveFormat(48000, 16, 2));
            wav.Write(new byte[48000 * 4], 0, 48000 * 4);
        }
        var final = Path.Combine(_dir, "final.mp4");
        var (ok, detail) = await FfmpegRecorder.MuxAsync(path, wavs, final, 160, default);
        Assert.True(ok, detail);
        // ffprobe prints one codec type per line. Joining the lines requires exactly one video and
        // one audio stream, so both WAVs end up in a single audio track.
        Assert.Equal("video,audio", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", final).ReplaceLineEndings(",").Trim(','));
    }

    [Fact]
    public void AudioCaptureWithoutDevicesReportsEachTrack()
    {
        using var audio = new RecordingAudioCapture();
        // Each requested track fails on its own and reports a problem. Nothing is left capturing,
        // and no path is set.
        var problems = audio.Start(_dir, systemAudio: true, microphone: true, micDeviceIndex: 0);
        Assert.Equal(2, problems.Count);
        Assert.False(audio.IsCapturing);
        Assert.Null(audio.SystemAudioPath ?? audio.MicrophonePath);
    }

    [Fact]
    public async Task PauseLeavesItsSpanOutOfTheAviRecording()
    {
        var path = Path.Combine(_dir, "paused.avi");
        var sink = new SessionRecorder();
        TimeSpan elapsed = default, unpaused = default;
        var (stats, recorded) = await RecordAsync(sink, async session =>
        {
            var wall = Stopwatch.StartNew();
            await Task.Delay(1000);
            session.Pause();
            var paused = Stopwatch.StartNew();
            await Task.Delay(1000);
            session.Resume();
            paused.Stop();
            await Task.Delay(1000);
            elapsed = session.Elapsed;
            // Wall time minus the paused span, about two seconds.
            unpaused = wall.Elapsed - paused.Elapsed;
        }, s => sink.Start(path, s.Width, s.Height, 10));

        // About three seconds went by; the recorded clock and the frames cover the unpaused two.
        Assert.Equal(unpaused.TotalSeconds, elapsed.TotalSeconds, 0.25);
        var probe = Probe(path);
        Assert.Equal(stats.FramesWritten, probe.Frames);
        // At least one frame before and one after the pause. At most one per 100 ms of recorded
        // time, plus one.
        Assert.InRange(probe.Frames, 2, recorded.TotalSeconds * 10 + 1);
        // 0.05 s is half a frame at 10 fps.
        Assert.Equal(stats.VideoDuration.TotalSeconds, probe.Duration, 0.05);
    }

    [Fact]
    public void AviWriterScalesFramesOfAnotherSizeAndIndexesEveryFrame()
    {
        var path = Path.Combine(_dir, "session.avi");
        var recorder = new SessionRecorder();
        Assert.True(recorder.Start(path, 320, 240, 10));
        for (int i = 0; i < 4; i++)
            recorder.WriteFrame(new byte[320 * 240 * 4], 320, 240);
        // 641×481 differs from the stream size and has odd sides. It must be scaled to 320×240 and
        // indexed, not dropped.
        recorder.WriteFrame(new byte[641 * 481 * 4], 641, 481);
        recorder.Stop();

        var probe = Probe(path);
        Assert.Equal((320, 240, 5), (probe.Width, probe.Height, probe.Frames));
        Assert.Equal(5, recorder.FrameCount);
        // Five frames at 10 fps is 0.5 s.
        Assert.InRange(probe.Duration, 0.45, 0.55);
    }

    [AvaloniaFact]
    public async Task CameraTestPatternArrivesAsDecodedJpegFrames()
    {
        int jpegs = 0, decoded = 0;
        string? error = null;
        (int, int) size = default;
        using var decoder = new CameraFrameDecoder(bitmap =>
        {
            decoded++;
            size = (bitmap.PixelSize.Width, bitmap.PixelSize.Height);
            bitmap.Dispose();
        }, e => error = e);
        // The using block stops the camera before the asserts run, including when the wait times
        // out.
        using (var camera = new CameraCapture(Ffmpeg, CameraDevice.TestPattern))
        {
            camera.FrameReady += jpeg =>
            {
                // A whole JPEG starts with FF D8 and ends with FF D9, so only complete images are
                // counted.
                if (jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[^2] == 0xFF && jpeg[^1] == 0xD9)
                    Interlocked.Increment(ref jpegs);
                decoder.Submit(jpeg);
            };
            camera.Faulted += e => error = e;
            camera.Start();
            var until = Stopwatch.StartNew();
            while (decoded < 3 && error == null && until.Elapsed < TimeSpan.FromSeconds(15))
            {
                // Pumps the headless UI dispatcher between polls, so work queued to the UI thread
                // runs while the test waits.
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(20);
            }
        }
        Assert.Null(error);
        Assert.True(decoded >= 3 && jpegs >= 3, $"{jpegs} JPEG, {decoded} decoded");
        Assert.Equal((640, CameraCapture.FrameHeight), size);
    }

    [Fact]
    public void MicrophonePcmIsFramedIntoOpusWithItsLevel()
    {
        using var mic = new MicrophoneCapture();
        var packets = new List<BelneTor.Core.Protocol.AudioDataMessage>();
        var levels = new List<float>();
        mic.FrameReady += packets.Add;
        mic.Level += levels.Add;
        // 50 ms of a 440 Hz tone at half scale: two whole 20 ms frames, the rest waits for more.
        var pcm = new byte[2400 * 2];
        // 16384 is half of the 16-bit full scale, 32768. There are 48000 samples a second.
        for (int i = 0; i < 2400; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / 48000)));
        mic.Encode(pcm);

        // 2400 samples hold two 960-sample frames (1920). The remaining 480 are held back.
        Assert.Equal(2, packets.Count);
        Assert.All(packets, p => Assert.True(p.OpusData.Length > 0 && p.FrameSize == 960));
        // The level follows the peak, 16384 / 32768 = 0.5. An RMS level would be near 0.35 and
        // fail here.
        Assert.All(levels, l => Assert.InRange(l, 0.48f, 0.51f));
    }

    /// <summary>
    /// The target is the output height, and 0 keeps the source height. Sides round to even:
    /// 1366×768 at 480 gives 853.75, so 854. h264_nvenc is held to 4096 wide and reports the limit:
    /// 7680×4320 × 4096/7680 = 4096×2304. hevc_nvenc is not held.
    /// </summary>
    [Theory]
    [InlineData(1366, 768, 480, "libx264", 854, 480, false)]
    [InlineData(1001, 601, 0, "libx264", 1000, 600, false)]
    [InlineData(7680, 4320, 0, "h264_nvenc", 4096, 2304, true)]
    [InlineData(7680, 4320, 0, "hevc_nvenc", 7680, 4320, false)]
    public void OutputSizeIsEvenAndKeptWithinH264(int srcW, int srcH, int target, string codec, int w, int h, bool limited)
    {
        Assert.Equal((w, h, limited), FfmpegRecorder.ComputeOutputSize(srcW, srcH, target, codec));
    }

    [Fact]
    public void CropRectTakesEdgesThenCentresTheAspect()
    {
        // 9:16 on 1080 rows gives 607.5, evened to 606 wide, and centred at (1920 − 606) / 2 =
        // 657.
        Assert.Equal((657, 0, 606, 1080), FfmpegRecorder.ComputeCropRect(1920, 1080, new RecordingFilterOptions { AspectRatio = "9:16" }));
        // 1920 − 100 − 180 = 1640 and 1080 − 40 − 80 = 960.
        Assert.Equal((100, 40, 1640, 960), FfmpegRecorder.ComputeCropRect(1920, 1080,
            new RecordingFilterOptions { CropLeft = 100, CropTop = 40, CropRight = 180, CropBottom = 80 }));
        // Crops that leave nothing are ignored.
        Assert.Equal((0, 0, 1920, 1080), FfmpegRecorder.ComputeCropRect(1920, 1080, new RecordingFilterOptions { CropLeft = 1000, CropRight = 920 }));
    }

    [Fact]
    public void CodecArgsPickTheEncoderAndQuality()
    {
        // The NVENC arguments carry no -crf.
        var nvenc = FfmpegRecorder.BuildCodecArgs("h264_nvenc", 8000, "high", 30).ToList();
        Assert.Equal("h264_nvenc", nvenc[nvenc.IndexOf("-c:v") + 1]);
        Assert.DoesNotContain("-crf", nvenc);
        var x264 = FfmpegRecorder.BuildCodecArgs("libx264", 8000, "low", 30).ToList();
        Assert.Equal("libx264", x264[x264.IndexOf("-c:v") + 1]);
        // Lower quality means a higher CRF.
        Assert.True(int.Parse(x264[x264.IndexOf("-crf") + 1]) > int.Parse(
            FfmpegRecorder.BuildCodecArgs("libx264", 8000, "high", 30).SkipWhile(a => a != "-crf").ElementAt(1)));
        // At 30 fps, 60 frames puts two seconds between keyframes.
        Assert.Equal("60", x264[x264.IndexOf("-g") + 1]);
    }

    /// <summary>
    /// -count_frames decodes every frame, so nb_read_frames is a real count. Duration is parsed
    /// invariantly because ffprobe writes a dot.
    /// </summary>
    private static (int Width, int Height, int Frames, double Duration) Probe(string path)
    {
        var values = Run("ffprobe", "-v", "error", "-count_frames", "-select_streams", "v:0", "-show_entries",
                "stream=width,height,nb_read_frames:format=duration", "-of", "default=noprint_wrappers=1", path)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('=', 2)).ToDictionary(p => p[0], p => p[1].Trim());
        return (int.Parse(values["width"]), int.Parse(values["height"]), int.Parse(values["nb_read_frames"]),
                double.Parse(values["duration"], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// ArgumentList passes each argument as is, without shell quoting. Stdout is read to the end
    /// before waiting, so a full pipe cannot stall the child.
    /// </summary>
    private static string Run(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30_000));
        return output;
    }
}
