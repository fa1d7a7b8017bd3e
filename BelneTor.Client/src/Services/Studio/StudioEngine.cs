/*
 * Runs a dedicated render thread that, once per frame slot, snapshots the document and program
 * scene under a lock, composes that scene into a back buffer, blends it with a frozen earlier
 * frame during a fade or slide, and hands the result to the preview and to every attached output
 * together with the mixer's audio. Each source gets its picture from a per-monitor screen capture,
 * the window list, the image cache, a cached text render or an ffmpeg-backed video feed, held in
 * dictionaries keyed by monitor index or source id. After each frame, resources belonging to ids
 * that no longer appear in the document are released. Other threads change the document, program
 * scene and outputs through locked methods, and they read stats, errors and sampled colours. Start
 * must be called to begin rendering, and Dispose stops the thread and frees the captures, feeds
 * and cursor compositor.
 */
using BelneTor.Core.Abstractions;

namespace BelneTor.Client.Services.Studio;

/// <summary>Engine construction options.</summary>
public sealed record StudioEngineOptions
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Fps { get; init; }
    /// <summary>
    /// Called with a monitor index the first time that monitor is needed; the capture it returns is
    /// then initialised with the same index.
    /// </summary>
    public required Func<int, IScreenCapture> CaptureFactory { get; init; }
    /// <summary>
    /// Wrapped by the image cache, which passes it the source's image path.
    /// </summary>
    public required Func<string, StudioBitmap> ImageDecoder { get; init; }
    public required Func<IReadOnlyList<MonitorInfo>> MonitorProvider { get; init; }
    public double CursorScale { get; init; } = 1.0;
    public bool CursorRings { get; init; } = true;
    /// <summary>
    /// Looked up each time a video feed has to be created; a null result makes the video source
    /// report an error instead of starting.
    /// </summary>
    public Func<string?> FfmpegPath { get; init; } = FfmpegRecorder.FindFfmpeg;
}

/// <summary>Live render counters.</summary>
public sealed record StudioEngineStats(
    double RenderMsAverage, double RenderMsMax, long Frames,
    long LateFrames, long SkippedFrames);

/// <summary>
/// Composes the program scene at the output size and frame rate on its own thread: sources back
/// to front (index 0 is the front), each fitted into its rectangle, chroma-keyed and drawn with
/// its opacity; scene switches run the document's transition. Every frame goes, with the
/// mixer's audio for that frame, to the attached outputs; a half-size copy is the preview.
/// </summary>
public sealed class StudioEngine : IDisposable
{
    private readonly StudioEngineOptions _options;
    private readonly StudioAudioMixer _mixer;
    private readonly object _lock = new();
    private readonly StudioImageCache _images;
    /// <summary>
    /// A null value records a monitor whose capture failed to start, so it is not retried on every
    /// frame; the entry stays until Dispose clears the dictionary.
    /// </summary>
    private readonly Dictionary<int, (IScreenCapture Capture, byte[] Buffer)?> _captures = new();
    private readonly Dictionary<string, VideoFeed> _videos = new();
    /// <summary>
    /// Key joins every text setting, so the bitmap is re-rendered only when one of them changes.
    /// </summary>
    private readonly Dictionary<string, (string Key, StudioBitmap? Bitmap)> _texts = new();
    /// <summary>
    /// What each source last drew: its bitmap, the part of it used and the output rectangle it
    /// filled; SampleSourceColorAsync reads it under _lock.
    /// </summary>
    private readonly Dictionary<string, (StudioBitmap Bitmap, PixelRect Crop, PixelRect Placed)> _drawn = new();
    /// <summary>
    /// Concurrent because the UI reads SourceErrors while the render thread writes to it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _errors = new();
    private readonly List<StudioOutput> _outputs = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// _next receives the freshly composed scene, _from holds the frame frozen at a scene switch,
    /// _canvas is the frame sent out, and _preview is its half-size copy.
    /// </summary>
    private readonly byte[] _canvas, _next, _from, _preview;
    private readonly CursorCompositor _cursor = new();
    /// <summary>
    /// _scratch only grows and is reused for resampled regions; _cursorFrame is the copy that the
    /// cursor is drawn onto.
    /// </summary>
    private byte[] _scratch = [], _cursorFrame = [];
    private List<WindowEnumerator.WindowInfo> _windows = new();
    /// <summary>
    /// Far in the past so that the first window lookup enumerates at once; using half of MinValue
    /// keeps TickCount64 minus this value from overflowing.
    /// </summary>
    private long _windowsAt = long.MinValue / 2;
    private StudioDocument _document;
    private string? _programId;
    /// <summary>
    /// -1 means no transition is running; otherwise it is the Stopwatch timestamp at which the
    /// switch began.
    /// </summary>
    private long _transitionStart = -1;
    private Thread? _thread;
    private long _previewVersion, _frames, _late, _skipped;
    private double _renderMsSum, _renderMsMax;

    public StudioEngine(StudioEngineOptions options, StudioAudioMixer mixer, StudioDocument document)
    {
        _options = options;
        _mixer = mixer;
        _document = document;
        _programId = document.ActiveSceneId;
        Width = options.Width;
        Height = options.Height;
        // At least 1, because frame timing, audio sample counts and capture timeouts all divide by
        // Fps.
        Fps = Math.Max(1, options.Fps);
        _cursor.Scale = options.CursorScale;
        _cursor.RingsOnCtrl = options.CursorRings;
        _images = new StudioImageCache(path => options.ImageDecoder(path));
        // Four bytes per pixel in BGRA order.
        _canvas = new byte[Width * Height * 4];
        _next = new byte[_canvas.Length];
        _from = new byte[_canvas.Length];
        // Half size, but never below one pixel; 1920×1080 gives a 960×540 preview.
        PreviewWidth = Math.Max(1, Width / 2);
        PreviewHeight = Math.Max(1, Height / 2);
        _preview = new byte[PreviewWidth * PreviewHeight * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public double CursorScale
    {
        get => _cursor.Scale;
        set => _cursor.Scale = value;
    }

    public bool CursorRings
    {
        get => _cursor.RingsOnCtrl;
        set => _cursor.RingsOnCtrl = value;
    }
    public int PreviewWidth { get; }
    public int PreviewHeight { get; }
    public long PreviewVersion => Interlocked.Read(ref _previewVersion);

    /// <summary>Source id → what is wrong with it, in words for the user.</summary>
    public IReadOnlyDictionary<string, string> SourceErrors => _errors;

    /// <summary>The program switched to another scene (raised on the render thread).</summary>
    public event Action<string>? ProgramChanged;

    /// <summary>Takes ownership of a snapshot of the document.</summary>
    public void SetDocument(StudioDocument snapshot)
    {
        lock (_lock)
        {
            _document = snapshot;
            // The current program scene is kept if the new snapshot still contains it; otherwise
            // the program falls back to the snapshot's active scene.
            if (snapshot.FindScene(_programId) == null) _programId = snapshot.ActiveSceneId;
        }
    }

    /// <summary>Puts a scene on the program with the document's transition.</summary>
    public void SwitchTo(string sceneId)
    {
        lock (_lock)
        {
            // Switching to the scene already on program, or to an id that is not in the document,
            // does nothing and raises no event.
            if (sceneId == _programId || _document.FindScene(sceneId) == null) return;
            _programId = sceneId;
            if (_document.Transition != StudioTransitionKind.Cut)
            {
                // The last frame that was sent out becomes the start of the transition; with Cut
                // nothing is frozen, and rendering copies the new scene straight through.
                Buffer.BlockCopy(_canvas, 0, _from, 0, _canvas.Length);
                _transitionStart = System.Diagnostics.Stopwatch.GetTimestamp();
            }
        }
        // Raised after the lock is released, on the thread that called SwitchTo.
        ProgramChanged?.Invoke(sceneId);
    }

    public void Attach(StudioOutput output)
    {
        // The outputs list has its own lock, separate from _lock; attaching an output that is
        // already present has no effect.
        lock (_outputs) if (!_outputs.Contains(output)) _outputs.Add(output);
    }

    public void Detach(StudioOutput output)
    {
        lock (_outputs) _outputs.Remove(output);
    }

    public void Start()
    {
        // A second call does nothing while a thread exists.
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "BelneTor studio", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public StudioEngineStats GetStats()
    {
        lock (_lock)
        {
            var frames = Interlocked.Read(ref _frames);
            // The average is 0 until the first frame has been counted.
            return new StudioEngineStats(frames == 0 ? 0 : _renderMsSum / frames, _renderMsMax, frames,
                Interlocked.Read(ref _late), Interlocked.Read(ref _skipped));
        }
    }

    /// <summary>
    /// Colour (0xRRGGBB) of a source's own picture under a point of the output (0..1 both ways),
    /// from the last composed frame; null when the point is not on the source's visible part.
    /// </summary>
    public Task<int?> SampleSourceColorAsync(string sourceId, double nx, double ny)
    {
        lock (_lock)
        {
            if (!_drawn.TryGetValue(sourceId, out var d)) return Task.FromResult<int?>(null);
            // Normalised coordinates become output pixels, so 0.5 on a 1920-wide output gives x =
            // 960.
            int x = (int)(nx * Width), y = (int)(ny * Height);
            var visible = d.Placed.Intersect(new PixelRect(0, 0, Width, Height));
            if (x < visible.X || y < visible.Y || x >= visible.X + visible.Width || y >= visible.Y + visible.Height)
                return Task.FromResult<int?>(null);
            // Samples at the pixel centre, mapped through the crop: with crop width 1920 placed
            // 960 wide at X 100, output x 100 gives (0.5·1920/960) = 1, so sx = Crop.X + 1.
            int sx = d.Crop.X + (int)((x - d.Placed.X + 0.5) * d.Crop.Width / d.Placed.Width);
            int sy = d.Crop.Y + (int)((y - d.Placed.Y + 0.5) * d.Crop.Height / d.Placed.Height);
            // Clamped so that rounding at the right or bottom edge cannot index outside the
            // bitmap.
            int i = (Math.Clamp(sy, 0, d.Bitmap.Height - 1) * d.Bitmap.Width + Math.Clamp(sx, 0, d.Bitmap.Width - 1)) * 4;
            var p = d.Bitmap.Pixels;
            int a = p[i + 3];
            // Pixels are premultiplied, so a fully transparent pixel has no colour to report.
            if (a == 0) return Task.FromResult<int?>(null);
            // Undoes premultiplication: a channel of 64 at alpha 128 gives 64·255/128 = 127.
            int Un(int c) => Math.Min(255, c * 255 / a);
            return Task.FromResult<int?>(Un(p[i + 2]) << 16 | Un(p[i + 1]) << 8 | Un(p[i]));
        }
    }

    /// <summary>Copies the premultiplied BGRA preview into a locked bitmap.</summary>
    public void CopyPreview(IntPtr destination, int rowBytes)
    {
        // Locking _preview pairs with the Halve call in RenderFrame, so a copy never mixes two
        // frames.
        lock (_preview)
            for (int row = 0; row < PreviewHeight; row++)
                System.Runtime.InteropServices.Marshal.Copy(_preview, row * PreviewWidth * 4, destination + row * rowBytes, PreviewWidth * 4);
    }

    private void Run()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Stopwatch ticks per frame, kept fractional so that due times do not round away.
        var frameTicks = System.Diagnostics.Stopwatch.Frequency / (double)Fps;
        long frame = 0;
        // SampleRate/Fps + 1 sample frames per channel leaves room for the extra sample that
        // integer division gives some frames.
        var audio = new float[(StudioAudioMixer.SampleRate / Fps + 1) * StudioAudioMixer.Channels];
        while (!_cts.IsCancellationRequested)
        {
            var started = clock.ElapsedTicks;
            try
            {
                // Failures of these kinds are stored under "_engine" and the loop goes on; the
                // frame is still sent with whatever _canvas holds.
                RenderFrame();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
            {
                _errors["_engine"] = ex.Message;
            }
            // Audio frames for video frame n: 48000·(n+1)/fps − 48000·n/fps, so no drift builds up.
            int samples = (int)((frame + 1) * StudioAudioMixer.SampleRate / Fps - frame * StudioAudioMixer.SampleRate / Fps);
            _mixer.Mix(audio, samples);
            StudioOutput[] outputs;
            // Copied under the lock so that WriteFrame runs without holding it while Attach or
            // Detach are called from other threads.
            lock (_outputs) outputs = _outputs.ToArray();
            foreach (var output in outputs)
                output.WriteFrame(_canvas, audio.AsSpan(0, samples * StudioAudioMixer.Channels));

            var renderMs = (clock.ElapsedTicks - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            lock (_lock)
            {
                _renderMsSum += renderMs;
                _renderMsMax = Math.Max(_renderMsMax, renderMs);
            }
            Interlocked.Increment(ref _frames);
            frame++;
            // The due time is measured from the clock's start rather than from the previous frame,
            // so waiting errors do not add up.
            var due = (long)(frame * frameTicks);
            var now = clock.ElapsedTicks;
            if (now > due)
            {
                Interlocked.Increment(ref _late);
                // More than a frame behind: drop the missed slots rather than racing to catch up.
                var behind = (long)((now - due) / frameTicks);
                if (behind > 0)
                {
                    Interlocked.Add(ref _skipped, behind);
                    frame += behind;
                }
                // A late frame starts the next one without waiting.
                continue;
            }
            var waitMs = (int)((due - now) * 1000 / System.Diagnostics.Stopwatch.Frequency);
            // Waiting on the cancellation handle lets Dispose wake the thread early.
            if (waitMs > 0) _cts.Token.WaitHandle.WaitOne(waitMs);
        }
    }

    private void RenderFrame()
    {
        StudioDocument document;
        string? programId;
        long transitionStart;
        // Rendering uses these locals from here on, so SetDocument or SwitchTo on another thread
        // cannot change them partway through a frame.
        lock (_lock) (document, programId, transitionStart) = (_document, _programId, _transitionStart);
        // Falls back to the first scene; with no scenes, Compose leaves a cleared canvas.
        var scene = document.FindScene(programId) ?? document.Scenes.FirstOrDefault();
        var used = new HashSet<string>();
        // Ids from every scene, not only the program, so sources in other scenes keep their feeds
        // and text renders.
        foreach (var s in document.Scenes.SelectMany(s => s.Sources)) used.Add(s.Id);
        Compose(scene, _next);

        // t runs from 0 to 1: TransitionMs 500 with 250 ms elapsed gives 0.5, which a Slide on a
        // 1920-wide output turns into a 960-pixel offset. A TransitionMs of 0 gives infinity or
        // NaN, neither of which is below 1, so the transition ends at once.
        var t = transitionStart < 0 ? 1.0
            : System.Diagnostics.Stopwatch.GetElapsedTime(transitionStart).TotalMilliseconds / document.TransitionMs;
        if (t < 1 && document.Transition == StudioTransitionKind.Fade)
            BgraOps.Lerp(_from, _next, _canvas, Width * Height, t);
        else if (t < 1 && document.Transition == StudioTransitionKind.Slide)
            BgraOps.Slide(_from, _next, _canvas, Width, Height, (int)(t * Width));
        else
        {
            Buffer.BlockCopy(_next, 0, _canvas, 0, _canvas.Length);
            // Clears the transition only if no newer switch has set a different start in the
            // meantime.
            if (transitionStart >= 0) lock (_lock) if (_transitionStart == transitionStart) _transitionStart = -1;
        }

        lock (_preview) BgraOps.Halve(_canvas, Width, new PixelRect(0, 0, Width, Height), _preview);
        // Incremented after the preview is written, so readers can tell that a new frame is ready.
        Interlocked.Increment(ref _previewVersion);
        Release(used, document);
    }

    private void Compose(StudioScene? scene, byte[] canvas)
    {
        BgraOps.Clear(canvas, Width * Height);
        if (scene == null) return;
        // Runs back to front, so index 0 is drawn last and ends up on top.
        for (int i = scene.Sources.Count - 1; i >= 0; i--)
        {
            var source = scene.Sources[i];
            if (!source.Visible) continue;
            var content = Content(source);
            if (content == null) continue;
            DrawSource(source, content, canvas);
        }
    }

    /// <summary>The source's current picture, or null (with the reason in SourceErrors).</summary>
    private StudioBitmap? Content(StudioSource source)
    {
        string? error = null;
        StudioBitmap? bitmap = null;
        switch (source.Kind)
        {
            case StudioSourceKind.Monitor:
                bitmap = Capture(source.MonitorIndex, null, source.ShowCursor, out error);
                break;
            case StudioSourceKind.Window:
                // The window list is read at most once a second; titles change, so a window of the
                // same process stands in when the exact title is gone.
                if (Environment.TickCount64 - _windowsAt > 1000)
                    (_windows, _windowsAt) = (WindowEnumerator.GetVisibleWindows(), Environment.TickCount64);
                // An exact title and process match wins; otherwise the first window of the same
                // process is used.
                var window = _windows.FirstOrDefault(w => w.Title == source.WindowTitle && w.ProcessName == source.WindowProcess)
                    ?? _windows.FirstOrDefault(w => w.ProcessName == source.WindowProcess);
                if (window == null)
                {
                    error = "Pencere bulunamadı: " + source.WindowTitle;
                    break;
                }
                var bounds = WindowEnumerator.GetWindowBounds(window.Handle);
                // Windows are cut out of monitor 0's capture, using the window's screen rectangle.
                bitmap = Capture(0, new PixelRect(bounds.Left, bounds.Top, bounds.Width, bounds.Height), source.ShowCursor, out error);
                break;
            case StudioSourceKind.Image:
                bitmap = _images.Get(source.ImagePath);
                if (bitmap == null) error = "Görsel okunamadı: " + Path.GetFileName(source.ImagePath);
                break;
            case StudioSourceKind.Text:
                var key = $"{source.Text}\u0001{source.FontSize}\u0001{source.Bold}\u0001{source.TextColor}\u0001{source.TextBackground}";
                if (!_texts.TryGetValue(source.Id, out var text) || text.Key != key)
                    _texts[source.Id] = text = (key, StudioCompositor.RenderText(source, Height));
                bitmap = text.Bitmap;
                break;
            case StudioSourceKind.Video:
                bitmap = Video(source, out error);
                break;
        }
        // A successful lookup removes any earlier error for this source.
        if (error != null) _errors[source.Id] = error;
        else _errors.TryRemove(source.Id, out _);
        return bitmap;
    }

    private StudioBitmap? Capture(int monitorIndex, PixelRect? window, bool cursor, out string? error)
    {
        error = null;
        // Each monitor's capture is created on first use and stays cached, whether it succeeded or
        // failed.
        if (!_captures.TryGetValue(monitorIndex, out var entry))
        {
            entry = null;
            try
            {
                var capture = _options.CaptureFactory(monitorIndex);
                if (capture.Initialize(monitorIndex))
                    entry = (capture, new byte[capture.Width * capture.Height * 4]);
                else
                {
                    error = capture.LastError ?? "Ekran yakalanamadı";
                    // A capture that fails to initialise is disposed right away, and null is
                    // cached in its place.
                    capture.Dispose();
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or PlatformNotSupportedException)
            {
                error = "Ekran yakalanamadı: " + ex.Message;
            }
            _captures[monitorIndex] = entry;
        }
        if (entry is not { } c)
        {
            error ??= "Ekran yakalanamadı";
            return null;
        }
        // Timeout of 500/Fps ms, but at least 5: 30 fps gives 16 ms.
        c.Capture.TryCaptureRaw(TimeSpan.FromMilliseconds(Math.Max(5, 500 / Fps)), c.Buffer);
        var pixels = c.Buffer;
        if (cursor)
        {
            // The cursor goes on a copy: an unchanged capture keeps its buffer, which must not
            // keep an old cursor.
            if (_cursorFrame.Length != pixels.Length) _cursorFrame = new byte[pixels.Length];
            Buffer.BlockCopy(pixels, 0, _cursorFrame, 0, pixels.Length);
            _cursor.Draw(_cursorFrame, c.Capture.Width, c.Capture.Height, c.Capture.OriginX, c.Capture.OriginY);
            pixels = _cursorFrame;
        }
        var full = new StudioBitmap(c.Capture.Width, c.Capture.Height, pixels, true);
        if (window is not { } w) return full;
        // Screen coordinates are shifted into the capture by its origin and clipped to it: origin
        // (0,0) and a window at (-50,10,800,600) give a crop of (0,10,750,600).
        var crop = new PixelRect(w.X - c.Capture.OriginX, w.Y - c.Capture.OriginY, w.Width, w.Height)
            .Intersect(new PixelRect(0, 0, full.Width, full.Height));
        if (crop.IsEmpty)
        {
            error = "Pencere ekranda görünmüyor";
            return null;
        }
        // The window's rows are copied into a new buffer so that the bitmap has its own tight
        // layout.
        var cropped = new byte[crop.Width * crop.Height * 4];
        for (int row = 0; row < crop.Height; row++)
            Buffer.BlockCopy(full.Pixels, ((crop.Y + row) * full.Width + crop.X) * 4, cropped, row * crop.Width * 4, crop.Width * 4);
        return new StudioBitmap(crop.Width, crop.Height, cropped, true);
    }

    private StudioBitmap? Video(StudioSource source, out string? error)
    {
        error = null;
        // A running feed is replaced when its path, loop setting or audio setting no longer
        // matches the source.
        if (_videos.TryGetValue(source.Id, out var feed)
            && (feed.Path != source.VideoPath || feed.Loop != source.VideoLoop || (feed.Audio != null) != source.VideoAudio))
        {
            DisposeFeed(source.Id, feed);
            feed = null;
        }
        if (feed == null)
        {
            if (VideoFeed.Validate(source.VideoPath) is { } problem)
            {
                error = problem;
                return null;
            }
            var ffmpeg = _options.FfmpegPath();
            if (ffmpeg == null)
            {
                error = "Video için FFmpeg gerekli (Ayarlar > Çıkış > FFmpeg İndir)";
                return null;
            }
            // The mixer input is named after the source and removed again in DisposeFeed.
            var audio = source.VideoAudio ? _mixer.AddInput(source.Name) : null;
            _videos[source.Id] = feed = new VideoFeed(ffmpeg, source.VideoPath, Width, Height, Fps, source.VideoLoop, audio);
        }
        // The feed reports its own error, and Latest may be null before a frame has arrived.
        error = feed.Error;
        return feed.Latest;
    }

    private void DisposeFeed(string id, VideoFeed feed)
    {
        feed.Dispose();
        if (feed.Audio != null) _mixer.RemoveInput(feed.Audio);
        _videos.Remove(id);
    }

    /// <summary>Fits the content into the source rectangle, keys it and draws it.</summary>
    private void DrawSource(StudioSource source, StudioBitmap content, byte[] canvas)
    {
        // Source geometry is stored as fractions of the output: X 0.25 on 1920 gives 480.
        var box = new PixelRect((int)Math.Round(source.X * Width), (int)Math.Round(source.Y * Height),
            (int)Math.Round(source.Width * Width), (int)Math.Round(source.Height * Height));
        var crop = new PixelRect(0, 0, content.Width, content.Height);
        var placed = box;
        if (source.KeepAspect && box.Width > 0 && box.Height > 0)
        {
            double contentAspect = (double)content.Width / content.Height, boxAspect = (double)box.Width / box.Height;
            if (source.CropToFill)
            {
                // Cuts a centred part of the content with the box's aspect: 1920×1080 into a
                // square box gives a crop 1080 wide at X (1920−1080)/2 = 420.
                crop = contentAspect > boxAspect
                    ? new PixelRect((content.Width - (int)(content.Height * boxAspect)) / 2, 0, (int)(content.Height * boxAspect), content.Height)
                    : new PixelRect(0, (content.Height - (int)(content.Width / boxAspect)) / 2, content.Width, (int)(content.Width / boxAspect));
            }
            else
            {
                // Letterboxes inside the box: 1920×1080 into 800×800 gives a height of 800/1.78 ≈
                // 450, placed at Y + (800−450)/2 = 175.
                placed = contentAspect > boxAspect
                    ? new PixelRect(box.X, box.Y + (box.Height - (int)(box.Width / contentAspect)) / 2, box.Width, (int)(box.Width / contentAspect))
                    : new PixelRect(box.X + (box.Width - (int)(box.Height * contentAspect)) / 2, box.Y, (int)(box.Height * contentAspect), box.Height);
            }
        }
        if (placed.IsEmpty || crop.IsEmpty) return;
        var visible = placed.Intersect(new PixelRect(0, 0, Width, Height));
        if (visible.IsEmpty) return;
        // Recorded before drawing, so colour sampling sees exactly the mapping used for this
        // frame.
        lock (_lock) _drawn[source.Id] = (content, crop, placed);

        byte[] image;
        int imageW, imageH;
        // When the whole content fills the placed rectangle at its own size, it is drawn without
        // resampling.
        if (crop == new PixelRect(0, 0, placed.Width, placed.Height))
        {
            (image, imageW, imageH) = (content.Pixels, content.Width, content.Height);
            // Cloned because chroma keying writes into the pixels, and the content buffer belongs
            // to a capture, the cache or a feed.
            if (source.ChromaKey && SupportsChroma(source)) image = (byte[])image.Clone();
        }
        else
        {
            // Only the visible part is resampled, into a scratch buffer laid out at its size.
            var plan = new BilinearPlan(crop, placed.Width, placed.Height);
            // The visible part expressed in coordinates relative to the placed rectangle.
            var region = new PixelRect(visible.X - placed.X, visible.Y - placed.Y, visible.Width, visible.Height);
            if (_scratch.Length < visible.Width * visible.Height * 4) _scratch = new byte[visible.Width * visible.Height * 4];
            BgraOps.Scale(content.Pixels, content.Width, plan, region, _scratch, visible.Width, region.X, region.Y, content.Opaque);
            (image, imageW, imageH) = (_scratch, visible.Width, visible.Height);
            // The resampled image covers only the visible part, so it is drawn at that rectangle.
            placed = visible;
        }
        var opaque = content.Opaque;
        if (source.ChromaKey && SupportsChroma(source))
        {
            ChromaKey(image, imageW * imageH, source);
            // Keyed pixels gain transparency, so the opaque drawing path cannot be used.
            opaque = false;
        }
        BgraOps.Draw(canvas, Width, Height, image, imageW, imageH, placed.X, placed.Y, source.Opacity, opaque);
    }

    private static bool SupportsChroma(StudioSource source) =>
        source.Kind is StudioSourceKind.Image or StudioSourceKind.Video or StudioSourceKind.Monitor or StudioSourceKind.Window;

    /// <summary>
    /// Makes pixels near the key colour transparent: distance in RGB below Similarity removes the
    /// pixel, the next Smoothness fades it, and Spill pulls the key channel back towards the
    /// others. The three settings are thousandths of the largest RGB distance.
    /// </summary>
    private static void ChromaKey(byte[] pixels, int count, StudioSource source)
    {
        StudioDocument.TryParseColor(source.ChromaColor, out var rgb);
        int kr = rgb >> 16 & 255, kg = rgb >> 8 & 255, kb = rgb & 255;
        // About √(3·255²), the largest possible distance between two RGB colours.
        const double maxDistance = 441.67;
        double similarity = source.ChromaSimilarity / 1000.0 * maxDistance;
        // Kept at 1 or more so that the fade below never divides by zero.
        double smooth = Math.Max(1, source.ChromaSmoothness / 1000.0 * maxDistance);
        double spill = source.ChromaSpill / 1000.0;
        // Index of the key's strongest channel in BGRA order: 1 for green, 0 for blue, 2 for red,
        // with ties going to green, then blue.
        int keyChannel = kg >= kr && kg >= kb ? 1 : kb >= kr ? 0 : 2;
        BgraOps.ForRows(0, count, count, (from, to) =>
        {
            for (int i = from * 4; i < to * 4; i += 4)
            {
                int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                double d = Math.Sqrt((r - kr) * (r - kr) + (g - kg) * (g - kg) + (b - kb) * (b - kb));
                // With similarity 100 and smoothness 50, a distance of 125 keeps half the pixel.
                double keep = d <= similarity ? 0 : d >= similarity + smooth ? 1 : (d - similarity) / smooth;
                if (spill > 0 && keep > 0)
                {
                    int c = pixels[i + keyChannel];
                    int limit = keyChannel == 1 ? Math.Max(r, b) : keyChannel == 0 ? Math.Max(r, g) : Math.Max(g, b);
                    // Spill pulls the channel towards the larger of the other two: c 200, limit
                    // 120 and spill 0.5 give 160.
                    if (c > limit) pixels[i + keyChannel] = (byte)(c - (c - limit) * spill);
                }
                if (keep >= 1) continue;
                // Scaling all four bytes, alpha included, keeps the pixel premultiplied.
                for (int k = 0; k < 4; k++) pixels[i + k] = (byte)(pixels[i + k] * keep);
            }
        });
    }

    /// <summary>Drops video feeds and text renders of sources no longer in the document.</summary>
    private void Release(HashSet<string> used, StudioDocument document)
    {
        // Each query is copied with ToList before removing, because the dictionaries cannot change
        // while they are being enumerated.
        foreach (var (id, feed) in _videos.Where(v => !used.Contains(v.Key)).ToList()) DisposeFeed(id, feed);
        foreach (var id in _texts.Keys.Where(k => !used.Contains(k)).ToList()) _texts.Remove(id);
        lock (_lock)
            foreach (var id in _drawn.Keys.Where(k => !used.Contains(k)).ToList()) _drawn.Remove(id);
        // The image cache is told which paths image sources in any scene still use.
        _images.Retain(document.Scenes.SelectMany(s => s.Sources).Where(s => s.Kind == StudioSourceKind.Image).Select(s => s.ImagePath));
        // The "_engine" entry is never dropped here, because it belongs to no source.
        foreach (var id in _errors.Keys.Where(k => !used.Contains(k) && k != "_engine").ToList()) _errors.TryRemove(id, out _);
    }

    public void Dispose()
    {
        _cts.Cancel();
        // The join is skipped when Dispose runs on the render thread itself, which would otherwise
        // wait on itself; otherwise it waits up to five seconds.
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(TimeSpan.FromSeconds(5));
        foreach (var (id, feed) in _videos.ToList()) DisposeFeed(id, feed);
        foreach (var entry in _captures.Values) entry?.Capture.Dispose();
        _captures.Clear();
        _cursor.Dispose();
    }
}
