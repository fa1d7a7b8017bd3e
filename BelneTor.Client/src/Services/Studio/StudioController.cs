using BelneTor.Core;
using BelneTor.Core.Models;
using BelneTor.Core.Security;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// The live-stream page as a simple directing control: start/stop streaming and
/// recording, switch scenes, mute the microphone.
///
/// It owns the whole pipeline: the <see cref="StudioAudioMixer"/> (system audio +
/// microphone with per-input volume/mute), the long-lived <see cref="StudioEngine"/>
/// (scene editing, program preview, encoding) and on-demand
/// <see cref="StudioOutput"/>s. <see cref="IsStreaming"/> and
/// <see cref="IsRecording"/> are the source of truth; the UI subscribes through
/// <see cref="Changed"/> and keeps no state of its own.
///
/// The same instance survives leaving the live-stream tab: the encoder keeps
/// running while a stream or recording is going, and otherwise is released as
/// soon as the page is hidden and nothing is running. The stream key is fetched
/// from <see cref="KeyStore"/> only for the single start and handed to the output.
/// </summary>
public sealed class StudioController : IAsyncDisposable
{
    public const string ActionStream = "stream";
    public const string ActionRecord = "record";
    public const string ActionMic = "mic";
    public const int SceneHotkeyCount = 9;

    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly StudioControllerOptions _options;
    private readonly GlobalHotkeyService? _hotkeys;
    private readonly System.Threading.Timer _saveTimer;
    private StudioDocument? _pendingSave;
    private bool _pageVisible;
    private bool _streamBusy;
    private bool _recordBusy;
    /// <summary>Final path of the recording in progress; the MP4 remux happens
    /// after the staging MKV output seals — StopRecordingAsync and DisposeAsync both run it.</summary>
    private string? _recordFinalPath;
    private bool _disposed;

    public StudioAudioMixer Mixer { get; } = new();
    private readonly StudioAudioCapture _audioCapture = new();

    /// <summary>
    /// Seconds to hold video back so it lines up with the captured audio: one frame
    /// interval plus 35 ms.
    /// </summary>
    public static double AudioLatencyCompensation(int fps) => 1.0 / Math.Max(1, fps) + 0.035;

    public StudioController(AppSettings settings, Action<string> log,
                            StudioControllerOptions? options = null)
    {
        _settings = settings;
        _log = log;
        // The options document null as "the real service"; resolved here once.
        var o = options ?? new StudioControllerOptions();
        _options = o with
        {
            Store = o.Store ?? new StudioStore(),
            KeyStore = o.KeyStore ?? new StreamKeyStore(),
            ServerStore = o.ServerStore ?? new StreamServerStore(),
            Post = o.Post ?? (a => Avalonia.Threading.Dispatcher.UIThread.Post(a)),
            VideoCap = o.VideoCap ?? (() => VideoQualityCap.None),
        };

        // Loaded settings may hold null dictionaries; later lookups rely on both existing.
        _settings.StreamServers ??= new Dictionary<string, string>();
        _settings.StreamHotkeys ??= new Dictionary<string, string>();

        Document = _options.Store.Load();
        SystemInput = Mixer.AddInput("Sistem Sesi");
        MicInput = Mixer.AddInput("Mikrofon");
        ApplyVolumes();
        _saveTimer = new System.Threading.Timer(
            _ => FlushSave(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        if (_options.RegisterHotkeys && OperatingSystem.IsWindows())
        {
            _hotkeys = new GlobalHotkeyService();
            // Hotkeys arrive off the UI thread; the handler touches Document and must run on the
            // UI side.
            _hotkeys.Pressed += action => _options.Post(() => HandleHotkey(action));
        }
    }

    /// <summary>The scene collection being composed. Renderer and the UI share it on the UI thread.</summary>
    public StudioDocument Document { get; }
    public StudioAudioInput SystemInput { get; }
    public StudioAudioInput MicInput { get; }
    /// <summary>Yayın anahtarının deposu.</summary>
    public StreamKeyStore KeyStore => _options.KeyStore;

    public StudioEngine? Engine { get; private set; }
    /// <summary>Running live stream; its presence is the definition of <see cref="IsStreaming"/>.</summary>
    public StudioOutput? StreamOutput { get; private set; }
    public StudioOutput? RecordOutput { get; private set; }
    public bool IsStreaming => StreamOutput != null;
    public bool IsRecording => RecordOutput != null;
    /// <summary>True while a start/stop round-trip is in flight, so the button can't be double-pressed.</summary>
    public bool IsStreamBusy => _streamBusy;
    public bool IsRecordBusy => _recordBusy;
    /// <summary>The reason the last stream attempt failed before any output existed — set
    /// for connection problems too, where the page otherwise has nothing to keep
    /// showing ("Durdur" would contradict a stream that never started).</summary>
    public string? LastStreamError { get; private set; }

    /// <summary>Any observable change: IsStreaming, IsRecording, busy flags, encoder state.</summary>
    public event Action? Changed;
    /// <summary>A hotkey switched the program scene (argument: scene id) — the page should
    /// reflect it exactly like a list click does.</summary>
    public event Action<string>? ProgramSceneChanged;

    // ---------- document editing ----------

    /// <summary>
    /// Pushes a change of <see cref="Document"/> to the engine, then schedules saving it.
    /// </summary>
    public void CommitDocument()
    {
        // Normalizing before cloning means the engine copy and the saved file both get the
        // normalized form.
        Document.Normalize();
        // The renderer may be composing a frame while the UI mutates the tree. Hand it
        // a copy — the editor keeps mutating Document freely.
        var snapshot = Document.Clone();
        Engine?.SetDocument(snapshot);
        // Only the newest snapshot is kept. Each commit pushes the one-shot timer back 500 ms, so
        // a burst of edits ends in a single save.
        System.Threading.Interlocked.Exchange(ref _pendingSave, snapshot);
        _saveTimer.Change(500, System.Threading.Timeout.Infinite);
    }

    private void FlushSave()
    {
        // Taking the snapshot and clearing it in one step means a pending document is written at
        // most once, even if the timer callback and DisposeAsync both reach here.
        var snapshot = System.Threading.Interlocked.Exchange(ref _pendingSave, null);
        if (snapshot != null && !_options.Store.Save(snapshot))
            _options.Post(() => _log("Canlı yayın sahneleri kaydedilemedi"));
    }

    /// <summary>Programı istenen sahneye alır ve belgeyi kaydeder.</summary>
    public void SelectScene(string sceneId)
    {
        // An unknown scene id is ignored and nothing is saved.
        if (Document.FindScene(sceneId) == null) return;
        Document.ActiveSceneId = sceneId;
        // Committing first puts the new ActiveSceneId into the engine's copy before the switch.
        CommitDocument();
        Engine?.SwitchTo(sceneId);
    }

    // ---------- lifecycle driven by page visibility ----------

    /// <summary>Called when the live-stream page becomes visible / hidden.</summary>
    public void SetPageVisible(bool visible)
    {
        _pageVisible = visible;
        if (visible) EnsureEngine();
        else ReleaseEngineIfIdle();
    }

    /// <summary>Settings were saved; re-read everything that depends on them.</summary>
    public void ApplySettings()
    {
        ApplyVolumes();
        if (Engine == null) return;
        var (width, height) = OutputSize;
        var fps = OutputFps;
        // Size or fps changed and nothing runs: the engine is rebuilt, which also restarts audio
        // capture through EnsureEngine.
        if ((Engine.Width != width || Engine.Height != height || Engine.Fps != fps)
            && !IsStreaming && !IsRecording)
        {
            // The renderer and encoder are sized at construction; an idle engine is
            // simply rebuilt. A running session keeps its size until it stops.
            DisposeEngine();
            EnsureEngine();
        }
        else if (!IsStreaming && !IsRecording)
        {
            // Same size: only capture restarts, to pick up device and input settings. While an
            // output runs, capture is left untouched.
            RestartAudioCapture();
        }
        Engine.CursorScale = _settings.CursorScale;
        Engine.CursorRings = _settings.CursorRingsOnCtrl;
    }

    private void EnsureEngine()
    {
        // After disposal no engine is created again.
        if (Engine != null || _disposed) return;
        var (width, height) = OutputSize;
        var engine = new StudioEngine(new StudioEngineOptions
        {
            Width = width,
            Height = height,
            Fps = OutputFps,
            CaptureFactory = _options.CaptureFactory,
            ImageDecoder = _options.ImageDecoder,
            FfmpegPath = () => FfmpegPath,
            MonitorProvider = _options.MonitorProvider,
            CursorScale = _settings.CursorScale,
            CursorRings = _settings.CursorRingsOnCtrl
        }, Mixer, Document.Clone());
        // Engine events are posted to the UI thread before the page sees them.
        engine.ProgramChanged += id => _options.Post(() =>
        {
            ProgramSceneChanged?.Invoke(id);
            Changed?.Invoke();
        });
        engine.Start();
        Engine = engine;
        RestartAudioCapture();
        Changed?.Invoke();
    }

    private void ReleaseEngineIfIdle()
    {
        // The engine stays alive while the page is shown, while any output runs, and during any
        // start or stop round-trip.
        if (_pageVisible || IsStreaming || IsRecording || _streamBusy || _recordBusy) return;
        DisposeEngine();
        Changed?.Invoke();
    }

    private void DisposeEngine()
    {
        // Capture stops together with the engine; EnsureEngine restarts it for the next engine.
        _audioCapture.Stop();
        Engine?.Dispose();
        Engine = null;
    }

    private void RestartAudioCapture()
    {
        if (!_options.CaptureAudioDevices) return;
        foreach (var line in _audioCapture.Start(SystemInput, MicInput,
                                                 _settings.StreamSystemAudio,
                                                 _settings.StreamMicrophone,
                                                 _settings.StreamMicDeviceIndex))
            _log(line);
    }

    private void ApplyVolumes()
    {
        SystemInput.Volume = (float)_settings.StreamSystemVolume;
        MicInput.Volume = (float)_settings.StreamMicVolume;
    }

    /// <summary>
    /// Any rate outside the list falls back to 30; for example 29 or 120 become 30.
    /// </summary>
    private static int ClampFps(int fps) => fps is 24 or 25 or 30 or 48 or 50 or 60 ? fps : 30;

    /// <summary>Yayın kalitesinin yönetilen üst sınırı.</summary>
    public VideoQualityCap VideoCap => _options.VideoCap();

    /// <summary>Output size from the settings, limited by <see cref="VideoCap"/>.</summary>
    public (int Width, int Height) OutputSize =>
        StreamTargets.ResolveResolution(
            VideoCap.ClampHeight(_settings.StreamResolution, _settings.StreamResolution),
            _settings.StreamAspect);

    /// <summary>Ayardaki kare hızı, yönetilen üst sınırla kırpılmış ve desteklenen bir değere getirilmiş.</summary>
    public int OutputFps => ClampFps(VideoCap.ClampFps(_settings.StreamFps));

    /// <summary>
    /// An explicit path from the options wins over searching for FFmpeg.
    /// </summary>
    public string? FfmpegPath => _options.FfmpegPath ?? FfmpegRecorder.FindFfmpeg();

    /// <summary>Sunucu adresi saklama alanı.</summary>
    public StreamServerStore ServerStore => _options.ServerStore;

    /// <summary>
    /// Yapılandırılmış sunucu adresi: önce ayarlardaki kayıt, yoksa sunucu deposundaki.
    /// </summary>
    public string ConfiguredServer(string platformId)
    {
        // A non-blank settings entry wins over the server store; blank entries fall through to the
        // store.
        if (_settings.StreamServers.TryGetValue(platformId, out var cached)
            && !string.IsNullOrWhiteSpace(cached))
            return cached;
        // Empty string when neither holds an address.
        return ServerStore.Get(platformId) ?? "";
    }

    public string ResolveServer(StreamPlatformInfo platform) =>
        StreamTargets.ResolveServer(platform.Id, ConfiguredServer(platform.Id));

    public string DescribeServer(StreamPlatformInfo platform)
    {
        var server = ResolveServer(platform);
        // An empty or preset address is shown as is; only a custom one is reworded.
        return server.Length == 0 || StreamTargets.IsPreset(platform.Id, server)
            ? server
            : StreamTargets.DescribeCustomServer(server);
    }

    /// <summary>
    /// Özel adresi sunucu deposuna yazar; yazma başarısızsa ayarlardaki kayıt silinmez.
    /// </summary>
    public bool SetCustomServer(string platformId, string url)
    {
        // The settings entry is removed only after the store write succeeds, so a failed write
        // never loses the address.
        if (!ServerStore.Set(platformId, url)) return false;
        _settings.StreamServers.Remove(platformId);
        return true;
    }

    /// <summary>
    /// Hazır sunucu adresini ayarlara yazar ve depodaki özel adresi kaldırır.
    /// </summary>
    public void SetPresetServer(string platformId, string url)
    {
        _settings.StreamServers[platformId] = url;
        // The preset lives in settings, so any custom address for the platform is dropped from the
        // store.
        ServerStore.Remove(platformId);
    }

    /// <summary>Platformun sunucu adresini hem ayarlardan hem depodan kaldırır.</summary>
    public void ClearServer(string platformId)
    {
        _settings.StreamServers.Remove(platformId);
        ServerStore.Remove(platformId);
    }

    /// <summary>
    /// Ayarlardaki özel sunucu adreslerini depoya taşır; bilinmeyen platformların ve boş
    /// değerlerin kayıtlarını kaldırır. Bir değişiklik olduysa true döner.
    /// </summary>
    public static bool MoveCustomServersToStore(AppSettings settings, StreamServerStore store)
    {
        settings.StreamServers ??= new Dictionary<string, string>();
        var changed = false;
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var (id, value) in settings.StreamServers.ToArray())
        {
            if (!StreamTargets.Platforms.Any(p => p.Id == id)
                || string.IsNullOrWhiteSpace(value))
            {
                settings.StreamServers.Remove(id);
                changed = true;
                continue;
            }
            // Presets stay in settings. A custom address leaves settings only when the store
            // accepted it; otherwise it stays for a later attempt.
            if (!StreamTargets.IsPreset(id, value) && store.Set(id, value.Trim()))
            {
                settings.StreamServers.Remove(id);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Hangi neden yayın başlatılamaz?</summary>
    public string? ValidateStreamSettings()
    {
        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        if (!StreamTargets.TryValidateServer(ResolveServer(platform), out var serverError))
            return serverError;
        // The custom platform may carry its key inside the address, so a missing key is not an
        // error there.
        if (platform.Id != "custom" && !KeyStore.HasKey)
            return "Yayın anahtarı girilmedi (Ayarlar > Canlı Yayın)";
        return null;
    }

    // ---------- stream start/stop ----------

    public Task<bool> ToggleStreamAsync() =>
        IsStreaming ? StopStreamAsync().ContinueWith(_ => true) : StartStreamAsync();

    /// <summary>
    /// Starts the configured platform on the current engine. Returns false (with the
    /// reason already logged) if it could not start. The key is read exactly once
    /// here and handed to the output.
    /// </summary>
    public async Task<bool> StartStreamAsync()
    {
        // Returns the current state, so a press while already streaming reports true.
        if (IsStreaming || _streamBusy || _disposed) return IsStreaming;
        LastStreamError = null;
        if (FfmpegPath == null)
        {
            LastStreamError = "Canlı yayın için FFmpeg gerekli (Ayarlar > Çıkış > FFmpeg İndir)";
            _log(LastStreamError);
            return false;
        }
        var problem = ValidateStreamSettings();
        if (problem != null)
        {
            LastStreamError = problem;
            _log("Yayın başlatılamadı: " + problem);
            return false;
        }

        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        var server = ResolveServer(platform);
        var key = KeyStore.Load();
        // HasKey passed in ValidateStreamSettings, yet Load returned nothing. The custom platform
        // needs no key, so a null key is accepted there.
        if (platform.Id != "custom" && key == null)
        {
            // A key was saved but cannot be read back. Do not pretend that "no key exists".
            LastStreamError = "Kayıtlı yayın anahtarı okunamadı, anahtarı yeniden girin";
            _log("Yayın başlatılamadı: " + LastStreamError);
            return false;
        }

        // The busy flag is set before the first await so a second press or hotkey returns early
        // instead of starting twice. The finally block always clears it.
        _streamBusy = true;
        Changed?.Invoke();
        try
        {
            EnsureEngineMatchesSettings();
            // Engine is non-null here: _disposed was checked on entry, and EnsureEngine only skips
            // creation when an engine exists or the controller is disposed.
            var engine = Engine!;
            var output = new StudioOutput(new StudioOutputOptions
            {
                Kind = StudioOutputKind.Stream,
                Target = server,
                // The local reference is dropped right after the output takes it.
                Secret = key,
                Width = engine.Width,
                Height = engine.Height,
                Fps = engine.Fps,
                VideoCodecArgs = StreamTargets.BuildStreamVideoArgs(
                    _settings.StreamEncoder, _settings.StreamVideoBitrate, engine.Fps,
                    _settings.StreamX264Preset),
                AudioBitrateKbps = _settings.StreamAudioBitrate,
                VideoDelaySeconds = AudioLatencyCompensation(engine.Fps),
                AutoReconnect = _settings.StreamAutoReconnect,
                FfmpegPath = _options.FfmpegPath
            });
            // The key goes to the output only; this local copy is dropped right away.
            key = null;
            output.StateChanged += (state, message) =>
                _options.Post(() => OnStreamState(output, state, message));
            // The output is attached and published as StreamOutput before StartAsync. State
            // callbacks raised while connecting then pass the "output == StreamOutput" check in
            // OnStreamState.
            engine.Attach(output);
            StreamOutput = output;
            _log($"Yayın başlatılıyor: {platform.Label} — {engine.Width}×{engine.Height}, {engine.Fps} FPS, {_settings.StreamVideoBitrate} Kbps, {_settings.StreamEncoder}");
            if (!await output.StartAsync())
            {
                engine.Detach(output);
                // Clears the property only if it still points at this attempt's output.
                if (StreamOutput == output) StreamOutput = null;
                // A stop during connect leaves Stopped with no message — report it as
                // an intentional cancel, not a failure.
                LastStreamError = output.State == StudioOutputState.Stopped
                    ? null
                    : output.LastError ?? "bilinmeyen hata";
                _log(LastStreamError == null
                    ? "Yayın başlatma iptal edildi"
                    : "Yayın başlatılamadı: " + LastStreamError);
                await output.DisposeAsync();
                ReleaseEngineIfIdle();
                return false;
            }
            _log("Yayın canlı (" + DescribeServer(platform) + ")");
            return true;
        }
        finally
        {
            _streamBusy = false;
            Changed?.Invoke();
        }
    }

    public async Task StopStreamAsync()
    {
        var output = StreamOutput;
        if (output == null) return;
        // While the start is still in flight, only the output is stopped. StartStreamAsync owns
        // the detach, dispose and flag reset once StartAsync returns false.
        if (_streamBusy)
        {
            // Start round-trip still in flight (e.g. connecting): just stop the output;
            // StartStreamAsync sees the cancel and cleans up.
            await output.StopAsync();
            return;
        }
        _streamBusy = true;
        Changed?.Invoke();
        try
        {
            // Stats are taken before stopping, while the output is still live.
            var stats = output.GetStats();
            await output.StopAsync();
            Engine?.Detach(output);
            StreamOutput = null;
            await output.DisposeAsync();
            _log($"Yayın durduruldu — süre {FormatDuration(stats.Elapsed)}, gönderilen {stats.FramesSent} kare, " +
                 $"atlanan {stats.FramesDropped} ({stats.DropPercent:0.0}%), yeniden bağlanma {stats.Reconnects}");
        }
        finally
        {
            _streamBusy = false;
            // Runs after the busy flag is cleared because ReleaseEngineIfIdle returns early while
            // any start or stop is in flight.
            ReleaseEngineIfIdle();
            Changed?.Invoke();
        }
    }

    private void OnStreamState(StudioOutput output, StudioOutputState state, string? message)
    {
        // A stale callback from an output that was already detached/disposed.
        if (output != StreamOutput) return;
        switch (state)
        {
            case StudioOutputState.Reconnecting:
                if (message != null) _log("Yayın bağlantısı koptu, yeniden bağlanılıyor… (" + message + ")");
                break;
            case StudioOutputState.Live:
                if (output.GetStats().Reconnects > 0) _log("Yayın yeniden bağlandı");
                break;
            case StudioOutputState.Failed:
                // While a StartStreamAsync round-trip is in flight (_streamBusy) the
                // start attempt itself handles the failure, detaches and clears the
                // output; here we only clean up outside of that.
                if (!_streamBusy)
                {
                    _log("Yayın durdu: " + (message ?? "bilinmeyen hata"));
                    Engine?.Detach(output);
                    StreamOutput = null;
                    output.DisposeAsync().AsTask();
                    ReleaseEngineIfIdle();
                }
                break;
        }
        Changed?.Invoke();
    }

    private void EnsureEngineMatchesSettings()
    {
        var (width, height) = OutputSize;
        var fps = OutputFps;
        if (Engine != null && (Engine.Width != width || Engine.Height != height || Engine.Fps != fps))
        {
            // A running session keeps the engine at its current size. EnsureEngine then does
            // nothing, and the new output takes the running engine's width, height and fps.
            if (!IsStreaming && !IsRecording) DisposeEngine();
        }
        EnsureEngine();
    }

    // ---------- recording ----------

    public Task<bool> ToggleRecordingAsync() =>
        IsRecording ? StopRecordingAsync().ContinueWith(_ => true) : StartRecordingAsync();

    public async Task<bool> StartRecordingAsync()
    {
        if (IsRecording || _recordBusy || _disposed) return IsRecording;
        if (FfmpegPath == null)
        {
            _log("Kayıt için FFmpeg gerekli (Ayarlar > Çıkış > FFmpeg İndir)");
            return false;
        }
        _recordBusy = true;
        Changed?.Invoke();
        try
        {
            Directory.CreateDirectory(_settings.RecordingPath);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The container is switched while remuxing, never while recording — a
            // crashed session always leaves a playable Matroska file behind.
            var mkv = Path.Combine(_settings.RecordingPath, $"Yayin_{stamp}.mkv");
            // Only the setting value "mkv" keeps the staging file as final. Any other value yields
            // an .mp4 next to it with the same stem.
            _recordFinalPath = _settings.RecordingFormat == "mkv" ? mkv : Path.ChangeExtension(mkv, ".mp4");
            EnsureEngineMatchesSettings();
            var engine = Engine!;
            var output = new StudioOutput(new StudioOutputOptions
            {
                Kind = StudioOutputKind.Record,
                Target = mkv,
                Width = engine.Width,
                Height = engine.Height,
                Fps = engine.Fps,
                VideoCodecArgs = FfmpegRecorder.BuildCodecArgs(
                    _settings.VideoCodec, _settings.VideoBitrate, _settings.RecordingQuality,
                    engine.Fps).ToList(),
                AudioBitrateKbps = _settings.AudioBitrate,
                VideoDelaySeconds = AudioLatencyCompensation(engine.Fps),
                AutoReconnect = false,
                FfmpegPath = _options.FfmpegPath
            });
            output.StateChanged += (state, message) =>
                _options.Post(() => OnRecordState(output, state, message));
            engine.Attach(output);
            RecordOutput = output;
            if (!await output.StartAsync())
            {
                engine.Detach(output);
                if (RecordOutput == output) RecordOutput = null;
                _log("Kayıt başlatılamadı: " + (output.LastError ?? "bilinmeyen hata"));
                await output.DisposeAsync();
                // A failed start leaves no staging file behind.
                TryDelete(mkv);
                ReleaseEngineIfIdle();
                return false;
            }
            _log("Program kaydı başladı: " + Path.GetFileName(_recordFinalPath!));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("Kayıt başlatılamadı: " + ex.Message);
            return false;
        }
        finally
        {
            _recordBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Stop and finalize. Does nothing when no recording runs or a start/stop is in flight.</summary>
    public async Task StopRecordingAsync()
    {
        var output = RecordOutput;
        // Unlike the stream, a stop pressed during a recording start is ignored, not forwarded to
        // the output.
        if (output == null || _recordBusy) return;
        _recordBusy = true;
        Changed?.Invoke();
        try
        {
            await output.StopAsync();
            Engine?.Detach(output);
            RecordOutput = null;
            await output.DisposeAsync();
            // The output's Target is the staging MKV path.
            await FinishRecordingFileAsync(output.Options.Target, _recordFinalPath);
        }
        finally
        {
            _recordBusy = false;
            ReleaseEngineIfIdle();
            Changed?.Invoke();
        }
    }

    private void OnRecordState(StudioOutput output, StudioOutputState state, string? message)
    {
        if (output != RecordOutput) return;
        // A failure during a start or stop is handled by that round-trip.
        if (state == StudioOutputState.Failed && !_recordBusy)
        {
            _log("Kayıt durdu: " + (message ?? "bilinmeyen hata"));
            Engine?.Detach(output);
            RecordOutput = null;
            output.DisposeAsync().AsTask();
            ReleaseEngineIfIdle();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Staging Matroska → final path. With MP4, remux is a bounded second FFmpeg
    /// invocation over an already finalized file; a failure leaves the MKV behind
    /// rather than losing the recording.
    /// </summary>
    private async Task FinishRecordingFileAsync(string mkv, string? finalPath)
    {
        // A missing or zero-length file means nothing was recorded, so no remux is attempted.
        if (!File.Exists(mkv) || new FileInfo(mkv).Length == 0)
        {
            _log("Kayıt dosyası oluşmadı");
            return;
        }
        // When the final path is the MKV itself, compared case-insensitively, there is nothing to
        // convert.
        if (finalPath == null || string.Equals(finalPath, mkv, StringComparison.OrdinalIgnoreCase))
        {
            _log("Kayıt kaydedildi: " + Path.GetFileName(mkv));
            return;
        }
        var (ok, error) = await RemuxAsync(mkv, finalPath);
        if (ok)
        {
            // The MKV is deleted only after a successful remux. On failure it remains the only
            // copy.
            TryDelete(mkv);
            _log("Kayıt kaydedildi: " + Path.GetFileName(finalPath));
        }
        else
        {
            _log($"MP4'e dönüştürülemedi, MKV korundu: {Path.GetFileName(mkv)} ({error})");
        }
    }

    /// <summary>One fixed-argument container copy; the paths are never shell text.</summary>
    private async Task<(bool ok, string? error)> RemuxAsync(string input, string output)
    {
        var ffmpeg = FfmpegPath;
        if (ffmpeg == null) return (false, "FFmpeg bulunamadı");
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            CreateNoWindow = true,
            // FFmpeg diagnostics are read as UTF-8.
            RedirectStandardError = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // -y overwrites an existing target, -nostdin keeps FFmpeg from waiting on input, "-map 0
        // -c copy" copies every stream without re-encoding, and +faststart places the MP4 index at
        // the front of the file.
        foreach (var a in new[] {
            "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", input,
            "-map", "0", "-c", "copy", "-movflags", "+faststart", output })
            startInfo.ArgumentList.Add(a);
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null) return (false, "FFmpeg başlatılamadı");
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // Standard error is read while the wait runs, so a full pipe can't block FFmpeg before
            // it exits. The 30-minute token bounds both; expiry raises OperationCanceledException,
            // which is returned as a failure.
            var stderr = process.StandardError.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token);
            var text = (await stderr).Trim();
            return process.ExitCode == 0
                ? (true, null)
                : (false, text.Length > 0 ? text : $"çıkış kodu {process.ExitCode}");
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException
                or IOException or OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    // ---------- microphone ----------

    public void ToggleMicMute()
    {
        MicInput.Muted = !MicInput.Muted;
        _log(MicInput.Muted ? "Mikrofon sessize alındı" : "Mikrofon açıldı");
        Changed?.Invoke();
    }

    // ---------- hotkeys ----------

    /// <summary>Stable ids the settings page lists with their Turkish caption.</summary>
    public static readonly IReadOnlyList<(string Action, string Label)> HotkeyActions = BuildHotkeyActions();

    /// <summary>Önerilen varsayılan kısayol şeması.</summary>
    public static readonly IReadOnlyDictionary<string, string> SuggestedHotkeys =
        new Dictionary<string, string>
        {
            [ActionStream] = "Ctrl+Shift+F9",
            [ActionRecord] = "Ctrl+Shift+F10",
            [ActionMic] = "Ctrl+Shift+F11",
            ["scene1"] = "Ctrl+Shift+F1",
            ["scene2"] = "Ctrl+Shift+F2",
            ["scene3"] = "Ctrl+Shift+F3",
            ["scene4"] = "Ctrl+Shift+F4"
        };

    /// <summary>
    /// (Re)registers the configured combinations. Invalid ones are skipped and reported;
    /// one another program already owns is reported too. Returns the
    /// problems, for the settings page to show.
    /// </summary>
    public async Task<IReadOnlyList<string>> ApplyHotkeysAsync()
    {
        var problems = new List<string>();
        var bindings = new Dictionary<string, HotkeyGesture>();
        foreach (var (id, label) in HotkeyActions)
        {
            // A missing or blank entry leaves the action unbound and is not a problem.
            if (!_settings.StreamHotkeys.TryGetValue(id, out var text) || string.IsNullOrWhiteSpace(text))
                continue;
            if (!HotkeyGesture.TryParse(text, out var gesture) || !gesture.IsAllowed(out var reason))
            {
                problems.Add($"{label}: geçersiz kısayol ({text})");
                continue;
            }
            bindings[id] = gesture;
        }
        if (_hotkeys == null)
        {
            // Non-Windows: nothing to register on, but say so if the user typed any, after the
            // invalid ones.
            if (bindings.Count > 0) problems.Add("Genel kısayollar bu sistemde kullanılamıyor");
            return problems;
        }
        foreach (var failed in await _hotkeys.ApplyAsync(bindings))
        {
            // A gesture another program owns — name the action, not the opaque id.
            var actionName = HotkeyActions.FirstOrDefault(a => a.Action == failed).Label ?? failed;
            problems.Add($"{actionName} ({bindings[failed]}): başka bir program bu kısayolu kullanıyor olabilir");
        }
        return problems;
    }

    public Task SuspendHotkeysAsync() =>
        _hotkeys?.ApplyAsync(new Dictionary<string, HotkeyGesture>()) ?? Task.CompletedTask;

    private void HandleHotkey(string action)
    {
        if (_disposed) return;
        switch (action)
        {
            case ActionStream: _ = ToggleStreamAsync(); break;
            case ActionRecord: _ = ToggleRecordingAsync(); break;
            case ActionMic: ToggleMicMute(); break;
            default:
                // "scene3" selects index 2. Numbers beyond the current scene count are ignored.
                if (action.StartsWith("scene", StringComparison.Ordinal)
                    && int.TryParse(action.AsSpan(5), out var n)
                    && n >= 1 && n <= Document.Scenes.Count)
                {
                    SelectScene(Document.Scenes[n - 1].Id);
                    // SelectScene does not raise this event itself, so the hotkey path raises it
                    // for the page.
                    ProgramSceneChanged?.Invoke(Document.Scenes[n - 1].Id);
                }
                break;
        }
    }

    private static List<(string, string)> BuildHotkeyActions()
    {
        var list = new List<(string, string)>
        {
            (ActionStream, "Yayını başlat / durdur"),
            (ActionRecord, "Kaydı başlat / durdur"),
            (ActionMic, "Mikrofonu sessize al / aç")
        };
        for (int i = 1; i <= SceneHotkeyCount; i++)
            list.Add(($"scene{i}", $"{i}. sahneye geç"));
        return list;
    }

    // ---------- small helpers ----------

    public static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // cleanup is best-effort
        }
    }

    // ---------- shutdown ----------

    /// <summary>
    /// Leaving the program: outputs are stopped and disposed, the recording is
    /// finalized, and the pending document save is flushed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Both outputs are stopped and disposed before the engine they are attached to. The
        // recording is still finalized, so an MP4 remux runs during shutdown.
        var stream = StreamOutput;
        var record = RecordOutput;
        if (stream != null)
        {
            await stream.StopAsync();
            await stream.DisposeAsync();
            StreamOutput = null;
        }
        if (record != null)
        {
            await record.StopAsync();
            await record.DisposeAsync();
            RecordOutput = null;
            await FinishRecordingFileAsync(record.Options.Target, _recordFinalPath);
        }
        DisposeEngine();
        _audioCapture.Dispose();
        _hotkeys?.Dispose();
        // The timer is disposed before the final flush so no further callback is scheduled;
        // whatever snapshot is still pending is written by the FlushSave below.
        await _saveTimer.DisposeAsync();
        FlushSave();
    }
}
