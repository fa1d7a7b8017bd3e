using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BelneTor.Client;
using BelneTor.Client.Services.Studio;
using BelneTor.Core.Security;
using Xunit;

namespace BelneTor.Tests.Studio;

public sealed class StudioOutputTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, removed in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("studio-out").FullName;
    private readonly List<string> _log = new();

    public void Dispose()
    {
        // An IOException is ignored so a file still held by a child process does not fail the
        // test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Log lines can arrive from other threads, hence the lock; the log is printed in assert
    /// messages.
    /// </summary>
    private StudioController NewController(AppSettings settings) => new(settings, line => { lock (_log) _log.Add(line); },
        new StudioControllerOptions
        {
            Store = new StudioStore(Path.Combine(_dir, "studio.json")),
            KeyStore = new StreamKeyStore(Path.Combine(_dir, "stream.key")),
            ServerStore = new StreamServerStore(Path.Combine(_dir, "servers.dat")),
            Post = a => a(),
            CaptureFactory = _ => throw new InvalidOperationException("no capture in this test"),
            MonitorProvider = () => [],
            FfmpegPath = "ffmpeg",
            CaptureAudioDevices = false,
            RegisterHotkeys = false,
        });

    private static AppSettings Settings(string dir) => new()
    {
        RecordingPath = dir, StreamResolution = 720, StreamFps = 24, StreamVideoBitrate = 800,
        StreamX264Preset = "ultrafast", VideoBitrate = 800, StreamAutoReconnect = false,
    };

    private static string Probe(string file)
    {
        // Prints one codec type per stream, without headers.
        var info = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", file])
        { RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The port is released before nginx binds it, so another process could take it in between.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Recording_from_the_studio_gives_a_file_with_video_and_audio()
    {
        var settings = Settings(_dir);
        var controller = NewController(settings);
        Assert.True(await controller.StartRecordingAsync(), string.Join("\n", _log));
        // Recording runs for two seconds so the file holds both video and audio.
        await Task.Delay(2000);
        await controller.StopRecordingAsync();
        await controller.DisposeAsync();
        // Exactly one output file must match the recording name pattern.
        Assert.True(Directory.GetFiles(_dir, "Yayin_*.mp4").Length == 1, string.Join("\n", _log));
        var file = Assert.Single(Directory.GetFiles(_dir, "Yayin_*.mp4"), _ => true);
        var streams = Probe(file);
        Assert.Contains("video", streams);
        Assert.Contains("audio", streams);
    }

    [Fact]
    public async Task Going_live_on_the_custom_platform_reaches_the_rtmp_server_through_the_relay()
    {
        var port = FreePort();
        var records = Directory.CreateDirectory(Path.Combine(_dir, "rec")).FullName;
        // The RTMP module records every published stream into the records folder as "<name>.flv";
        // daemon off keeps nginx as the child that Kill stops.
        File.WriteAllText(Path.Combine(_dir, "nginx.conf"), $$"""
            load_module /usr/lib/nginx/modules/ngx_rtmp_module.so;
            daemon off;
            master_process off;
            pid {{_dir}}/nginx.pid;
            error_log {{_dir}}/error.log;
            events { worker_connections 64; }
            rtmp { server { listen 127.0.0.1:{{port}}; application live { live on; record all; record_path {{records}}; } } }
            """);
        using var nginx = Process.Start(new ProcessStartInfo("nginx", ["-p", _dir, "-c", Path.Combine(_dir, "nginx.conf")]))!;
        try
        {
            var settings = Settings(_dir);
            settings.StreamPlatform = "custom";
            settings.StreamServers["custom"] = $"rtmp://127.0.0.1:{port}/live/studiotest";
            // Gives nginx time to start listening before the publish begins.
            await Task.Delay(300);
            var controller = NewController(settings);
            Assert.True(await controller.StartStreamAsync(), string.Join("\n", _log));
            await Task.Delay(2500);
            await controller.StopStreamAsync();
            await controller.DisposeAsync();
            // Lets nginx finish writing the recording before it is probed.
            await Task.Delay(500);
            // The play path "studiotest" becomes the recorded file name.
            Assert.Contains("video", Probe(Path.Combine(records, "studiotest.flv")));
        }
        finally
        {
            nginx.Kill();
            await nginx.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task The_relay_refuses_a_wrong_token_and_never_opens_upstream()
    {
        var upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        var port = ((IPEndPoint)upstream.LocalEndpoint).Port;
        await using var relay = RtmpKeyRelay.Start(RtmpPublishTarget.Parse($"rtmp://127.0.0.1:{port}/live", "secretkey"));
        // The stream key must never appear in ffmpeg's arguments.
        Assert.DoesNotContain("secretkey", string.Join(" ", relay.FfmpegOutputArgs));
        // Publishes to the relay with a wrong app and the relay's own token; the relay must refuse
        // it.
        var info = new ProcessStartInfo("ffmpeg", ["-hide_banner", "-loglevel", "error", "-re", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10",
            "-t", "2", "-c:v", "libx264", "-f", "flv", "-rtmp_app", "wrongtoken", "-rtmp_playpath", relay.Token, $"rtmp://127.0.0.1:{relay.Port}/wrongtoken"])
        { RedirectStandardError = true };
        using var ffmpeg = Process.Start(info)!;
        var accept = upstream.AcceptTcpClientAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // WaitForExitAsync throws if ffmpeg is still running after 20 seconds.
        await ffmpeg.WaitForExitAsync(timeout.Token);
        Assert.NotEqual(0, ffmpeg.ExitCode);
        // A pending accept shows that the relay never connected upstream.
        Assert.False(accept.IsCompleted);
        upstream.Stop();
    }
}
