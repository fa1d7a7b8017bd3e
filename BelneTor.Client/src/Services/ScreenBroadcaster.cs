/*
 * Keeps one shared snapshot of a screen, split into 64x64 tiles, and pushes changed tiles to every
 * connected viewer. The snapshot is fed either by a local capture loop or by relayed remote
 * framebuffers. Each merge stamps the tiles it changed with a new version number, and each viewer
 * records the versions it has already received, so a slow viewer skips intermediate frames and
 * later gets only the latest pixels. Producers merge under _frameLock and then wake each viewer
 * through a one-slot channel; AddClient starts a send-loop task per viewer. _loopLock serializes
 * capture start and stop, monitor switching, relay transitions and disposal, while tiles go out
 * LZ4-compressed in MessagePack batches of about 256 KB.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using K4os.Compression.LZ4;
using MessagePack;
using MessagePack.Resolvers;
using BelneTor.Capture;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Client.Services;

/// <summary>
/// Host ekranını tüm bağlı oturumlara yayınlar. Değişen 64x64 karolar her izleyici
/// bağlantısına kendi gönderim döngüsüyle iletilir.
/// </summary>
public sealed partial class ScreenBroadcaster : IAsyncDisposable
{
    /// <summary>
    /// Tile edge in pixels. Picture, CopyTile and SendUpdateAsync all derive tile coordinates from
    /// it, so the grid is consistent only while all three share this value.
    /// </summary>
    private const int TileSize = 64;
    /// <summary>Saniyede en fazla 60 yakalama.</summary>
    private const int MaxCaptureFps = 60;
    private const int MaxUpdatesPerSecond = 60;
    /// <summary>
    /// Soft cap on compressed tile bytes per message. A single tile larger than this is still sent,
    /// alone in its own message.
    /// </summary>
    private const int TargetMessageBytes = 256 * 1024;
    /// <summary>
    /// Minimum gap between honoured refresh requests from one viewer; earlier requests are silently
    /// dropped.
    /// </summary>
    private const int MinRefreshIntervalMs = 1000;
    /// <summary>
    /// Uses the standard resolver with MessagePack's untrusted-data security settings.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    private readonly Func<IScreenCapture> _captureFactory;
    /// <summary>
    /// One entry per peer id; adding the same peer again replaces and stops the previous entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Viewer> _viewers = new();
    /// <summary>
    /// A SemaphoreSlim rather than a lock so the async lifecycle methods can hold it across awaits.
    /// </summary>
    private readonly SemaphoreSlim _loopLock = new(1, 1);
    /// <summary>
    /// Guards _picture, _relaying and _relayBuffer, the pixels and versions inside Picture, and
    /// each viewer's Picture and SentVersions while TakeUpdate reads them.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Current shared snapshot. It is null before capture or relay supplies a frame and after
    /// disposal. A new instance replaces it on a monitor or size change, and viewers detect that by
    /// reference.
    /// </summary>
    private Picture? _picture;
    private IScreenCapture? _capture;
    private CancellationTokenSource? _cts;
    private Task? _captureTask;
    private int _monitorIndex;
    /// <summary>
    /// Volatile because the capture loop reads it on another thread without taking a lock.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// One counter for all viewers, so update ids grow across the whole broadcaster, not per
    /// viewer.
    /// </summary>
    private long _updateIds;
    private bool _relaying;
    /// <summary>
    /// Scratch frame of width*height*4 bytes that RelayFrame copies into before merging.
    /// </summary>
    private byte[] _relayBuffer = [];

    /// <summary>captureFactory testlerde sahte yakalayıcı vermek içindir.</summary>
    public ScreenBroadcaster(int monitorIndex = 0, Func<IScreenCapture>? captureFactory = null)
    {
        // A negative index is clamped to 0 here, whereas SwitchMonitorAsync throws for one.
        _monitorIndex = Math.Max(0, monitorIndex);
        _captureFactory = captureFactory ?? ScreenCaptureFactory.Create;
    }

    public int ClientCount => _viewers.Count;
    /// <summary>
    /// Width and Height fall back to 1920x1080 until a capture exists.
    /// </summary>
    public int Width => _capture?.Width ?? 1920;
    public int Height => _capture?.Height ?? 1080;
    public int MonitorIndex => _monitorIndex;

    /// <summary>Açıkken yakalama bekler; kapatıldığında tüm izleyiciler uyarılır.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // Pausing only makes the capture loop idle. Unpausing also wakes every viewer so each
            // rechecks for pending tiles.
            _paused = value;
            if (!value)
                SignalAll();
        }
    }

    /// <summary>Yakalanan monitörün global koordinatlarda alanı.</summary>
    public ScreenArea Area => _capture is { } c
        ? new ScreenArea(c.OriginX, c.OriginY, c.Width, c.Height)
        : new ScreenArea(0, 0, 1920, 1080);

    public event Action<string>? ClientDisconnected;
    public event Action<string>? Diagnostic;

    public void AddClient(string peerId, StreamConnection connection)
    {
        // Blocking wait, so a caller of AddClient waits while another lifecycle operation holds
        // the lock.
        _loopLock.Wait();
        try
        {
            // Starts capture only when not relaying and no loop is running; a completed or faulted
            // loop is restarted. An InvalidOperationException from StartCapture escapes before the
            // viewer is registered.
            if (!IsRelaying && (_captureTask is null || _captureTask.IsCompleted))
                StartCapture();
        }
        finally
        {
            _loopLock.Release();
        }

        var viewer = new Viewer(peerId, connection);
        // The replaced viewer is stopped so its send loop ends and only one loop serves the peer.
        if (_viewers.TryRemove(peerId, out var old))
            old.Stop();
        _viewers[peerId] = viewer;
        viewer.Run = Task.Run(() => SendLoopAsync(viewer));
        // Initial signal so the first pass runs without waiting for a screen change. The new
        // viewer has no Picture yet, so TakeUpdate treats it as a full refresh.
        viewer.Signal();
    }

    public void RemoveClient(string peerId)
    {
        if (_viewers.TryRemove(peerId, out var viewer))
            viewer.Stop();
    }

    public bool HasClient(string peerId) => _viewers.ContainsKey(peerId);

    public void RequestRefresh(string peerId)
    {
        if (!_viewers.TryGetValue(peerId, out var viewer))
            return;
        // LastRefreshAt starts at long.MinValue / 2, so the first request always passes and the
        // subtraction cannot overflow. Example: a request at 5000 ms followed by one at 5400 ms
        // gives 400 < 1000, so the second is dropped; a request at 6100 ms is accepted.
        var now = Environment.TickCount64;
        var previous = Interlocked.Read(ref viewer.LastRefreshAt);
        // CompareExchange lets only one of several concurrent callers win the same interval.
        if (now - previous < MinRefreshIntervalMs
            || Interlocked.CompareExchange(ref viewer.LastRefreshAt, now, previous) != previous)
            return;
        // TakeUpdate consumes this flag and resends every tile that has ever been filled.
        Volatile.Write(ref viewer.RefreshRequested, 1);
        viewer.Signal();
    }

    /// <summary>Yayınlanan monitörü değiştirir; izleyiciler bağlı kalır ve değişen karoları yeni fotoğrafa set eder.</summary>
    public async Task SwitchMonitorAsync(int monitorIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(monitorIndex);
        await _loopLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-selecting the same monitor is a no-op only while a capture object exists;
            // otherwise the capture is rebuilt.
            if (_monitorIndex == monitorIndex && _capture is not null)
                return;
            var previous = _monitorIndex;
            // The loop is stopped before the capture is disposed, because the loop still uses that
            // capture object.
            await StopCaptureAsync().ConfigureAwait(false);
            _capture?.Dispose();
            _capture = null;
            _monitorIndex = monitorIndex;
            // With no viewers, or while relaying, only the index is stored; a later AddClient or
            // EndRelayAsync starts capture on it.
            if (_viewers.IsEmpty || IsRelaying)
                return;
            try
            {
                StartCapture();
            }
            catch (InvalidOperationException) when (previous != monitorIndex)
            {
                // Yeni monitör başlatılamazsa canlı ekranı kaybetmemek için önceki monitöre dön.
                _monitorIndex = previous;
                // If this restart also throws, that exception propagates instead of the original.
                StartCapture();
                throw;
            }
        }
        finally
        {
            _loopLock.Release();
        }
    }

    public bool IsRelaying
    {
        get
        {
            lock (_frameLock)
                return _relaying;
        }
    }

    /// <summary>Host'tan alınan canlı çerçevelerin yeniden yayınına geçer; yerel ekran yakalama durdurulur.</summary>
    public async Task BeginRelayAsync()
    {
        // _relaying is set before the loop stops. A capture loop that starts later sees the flag
        // and exits without publishing. _capture is kept for EndRelayAsync.
        await _loopLock.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_frameLock)
            {
                if (_relaying)
                    return;
                _relaying = true;
                // Clearing the snapshot makes TakeUpdate return null until the first relayed frame
                // arrives.
                _picture = null;
            }
            await StopCaptureAsync().ConfigureAwait(false);
        }
        finally
        {
            _loopLock.Release();
        }
    }

    /// <summary>Uzak çerçeve arabelleğini yerel fotoğrafa aktarır.</summary>
    public void RelayFrame(RemoteFramebuffer source)
    {
        var (width, height, _) = source.Shape;
        // Frames of unsupported size are dropped silently, before the lock is taken.
        if (!ScreenFrameLimits.IsValidSize(width, height))
            return;

        int changed;
        lock (_frameLock)
        {
            if (!_relaying)
                return;
            // A size change creates a fresh Picture, so every viewer gets a full resend. Relayed
            // pictures always report monitor index 0.
            if (_picture is null || _picture.Width != width || _picture.Height != height)
            {
                _picture = new Picture(width, height, 0);
                _relayBuffer = new byte[width * height * 4];
            }

            // If the copy fails, the frame is dropped and the snapshot is left unchanged.
            if (!source.CopyTo(_relayBuffer, width, height))
                return;
            changed = _picture.Merge(_relayBuffer);
        }

        // Signalling happens outside the lock so viewer wake-ups do not extend the critical
        // section.
        if (changed > 0)
            SignalAll();
    }

    /// <summary>Yerel yakalamaya döner; aktif izleyiciler yeni fotoğrafı bekleksiz olarak alır.</summary>
    public async Task EndRelayAsync()
    {
        await _loopLock.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_frameLock)
            {
                if (!_relaying)
                    return;
                _relaying = false;
                // Viewers still holding the relay picture see a different reference once the
                // capture loop publishes, and so receive a full frame.
                _picture = null;
                _relayBuffer = [];
            }
            if (!_viewers.IsEmpty)
                StartCapture();
        }
        finally
        {
            _loopLock.Release();
        }
    }

    /// <summary>
    /// Must run while _loopLock is held and no loop is running. An existing _capture is reused; a
    /// new one is created only when it is null. Every failure path disposes the new capture and
    /// throws InvalidOperationException, which SwitchMonitorAsync's fallback relies on. Monitor
    /// numbers in messages are shown 1-based.
    /// </summary>
    private void StartCapture()
    {
        if (_capture is null)
        {
            var capture = _captureFactory();
            bool initialized;
            try
            {
                initialized = capture.Initialize(_monitorIndex);
            }
            catch (Exception ex)
            {
                capture.Dispose();
                Diagnostic?.Invoke($"Ekran yakalama başlatılamadı (monitör {_monitorIndex + 1}): {ex.Message}");
                throw new InvalidOperationException("Ekran yakalanamıyor; ekran kaydı veya canlı yayın aynı monitörü kullanıyor olabilir", ex);
            }
            if (!initialized)
            {
                capture.Dispose();
                Diagnostic?.Invoke($"Ekran yakalama başlatılamadı: monitör {_monitorIndex + 1} bulunamadı");
                throw new InvalidOperationException("Ekran yakalanamıyor: monitör bulunamadı");
            }
            if (!ScreenFrameLimits.IsValidSize(capture.Width, capture.Height))
            {
                capture.Dispose();
                Diagnostic?.Invoke($"Monitör {_monitorIndex + 1} çözünürlüğü desteklenmiyor: {capture.Width}x{capture.Height} (en fazla 8K)");
                throw new InvalidOperationException("Bu monitörün çözünürlüğü desteklenmiyor (en fazla 8K)");
            }
            _capture = capture;
            Diagnostic?.Invoke($"Ekran yakalama başladı: monitör {_monitorIndex + 1}, {capture.Width}x{capture.Height}");
        }

        var cts = new CancellationTokenSource();
        var token = cts.Token;
        // The capture and index are copied into locals so the loop is unaffected by later field
        // changes.
        var loopCapture = _capture;
        var monitorIndex = _monitorIndex;
        _cts = cts;
        _captureTask = Task.Run(() => CaptureLoopAsync(loopCapture, monitorIndex, token));
    }

    /// <summary>
    /// Cancels the loop, awaits it while discarding any exception, and resets the token fields. It
    /// does not dispose _capture.
    /// </summary>
    private async Task StopCaptureAsync()
    {
        if (_cts is not null)
            await _cts.CancelAsync().ConfigureAwait(false);
        if (_captureTask is not null)
        {
            try
            {
                await _captureTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
        _cts?.Dispose();
        _cts = null;
        _captureTask = null;
    }

    /// <summary>
    /// Builds its own Picture sized to this capture and publishes it, unless relay mode is already
    /// active, in which case it exits at once.
    /// </summary>
    private async Task CaptureLoopAsync(IScreenCapture capture, int monitorIndex, CancellationToken ct)
    {
        var width = capture.Width;
        var height = capture.Height;
        var picture = new Picture(width, height, monitorIndex);
        var incoming = new byte[width * height * 4];
        lock (_frameLock)
        {
            if (_relaying)
                return;
            _picture = picture;
        }
        var startedAt = Environment.TickCount64;
        var lastErrorReport = 0L;
        var firstImage = false;
        var stallReported = false;
        // At 60 fps this is about 16.67 ms; the cast below truncates it to 16 ms.
        var minInterval = TimeSpan.FromSeconds(1d / MaxCaptureFps);
        var lastCapture = 0L;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // While there are no viewers or capture is paused, the loop stays alive and polls
                // every 100 ms.
                if (_viewers.IsEmpty || _paused)
                {
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    continue;
                }

                // lastCapture starts at 0, so the first capture never waits. Example: a capture 10
                // ms ago leaves 16 - 10 = 6 ms of delay.
                var elapsed = Environment.TickCount64 - lastCapture;
                var remaining = (long)minInterval.TotalMilliseconds - elapsed;
                if (remaining > 0)
                    await Task.Delay((int)remaining, ct).ConfigureAwait(false);

                // A false result means no frame within 100 ms; the loop simply tries again.
                if (!capture.TryCaptureRaw(TimeSpan.FromMilliseconds(100), incoming))
                {
                    // The stall message fires at most once, only before the first image and only
                    // after 3 s have passed.
                    if (!firstImage && !stallReported && Environment.TickCount64 - startedAt > 3000)
                    {
                        stallReported = true;
                        Diagnostic?.Invoke("3 saniyedir ekran görüntüsü alınamıyor" + (capture.LastError is not null ? $" ({capture.LastError})" : ""));
                    }
                    continue;
                }
                lastCapture = Environment.TickCount64;

                int changed;
                // The merge runs under the lock because TakeUpdate reads pixels and versions
                // concurrently.
                lock (_frameLock)
                    changed = picture.Merge(incoming);

                if (changed > 0)
                    SignalAll();

                if (!firstImage)
                {
                    firstImage = true;
                    Diagnostic?.Invoke($"İlk görüntü alındı: {width}x{height}, {picture.TileCount} karo, {Environment.TickCount64 - startedAt} ms");
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                var now = Environment.TickCount64;
                // Errors are reported at most once per 5 s, each followed by a 50 ms back-off.
                if (now - lastErrorReport > 5000)
                {
                    lastErrorReport = now;
                    Diagnostic?.Invoke($"Görüntü aktarım hatası: {ex.GetType().Name}: {ex.Message}");
                }
                try
                {
                    await Task.Delay(50, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Because each channel holds one slot, repeated signals before a viewer reads collapse into
    /// one wake-up.
    /// </summary>
    private void SignalAll()
    {
        foreach (var viewer in _viewers.Values)
            viewer.Signal();
    }

    /// <summary>
    /// Under the lock, collects every tile the viewer has not yet received and copies it out,
    /// returning null when there is no snapshot or nothing is new. Example: versions [3,0,5] with
    /// SentVersions [3,0,2] sends only tile 2, and SentVersions becomes [3,0,5].
    /// </summary>
    private PendingUpdate? TakeUpdate(Viewer viewer)
    {
        lock (_frameLock)
        {
            var picture = _picture;
            if (picture is null)
                return null;

            // A refresh is either an explicit request or a switch to a different Picture instance.
            var refresh = Interlocked.Exchange(ref viewer.RefreshRequested, 0) == 1
                || !ReferenceEquals(viewer.Picture, picture);

            if (!ReferenceEquals(viewer.Picture, picture))
            {
                viewer.Picture = picture;
                viewer.SentVersions = new long[picture.TileCount];
            }

            var tiles = new List<(int Index, byte[] Data)>();
            for (var i = 0; i < picture.TileCount; i++)
            {
                var version = picture.Versions[i];
                // Version 0 means the tile was never merged, so it has no pixels to send even on
                // refresh.
                if (version == 0)
                    continue;
                if (!refresh && version <= viewer.SentVersions[i])
                    continue;
                // CopyTile returns a separate array, so sending can happen outside the lock while
                // producers keep merging.
                tiles.Add((i, picture.CopyTile(i)));
                viewer.SentVersions[i] = version;
            }
            return tiles.Count == 0 ? null : new PendingUpdate(picture.Width, picture.Height, picture.MonitorIndex, tiles);
        }
    }

    /// <summary>
    /// Returns the total serialized bytes. Example: width 1920 gives tilesX 30, and index 31 maps
    /// to x = 64, y = 64; at width 1000, the last column starts at 960 and is 40 wide.
    /// </summary>
    private async Task<int> SendUpdateAsync(Viewer viewer, PendingUpdate update, CancellationToken ct)
    {
        var updateId = Interlocked.Increment(ref _updateIds);
        var tilesX = (update.Width + TileSize - 1) / TileSize;
        var batch = new List<ScreenTileData>();
        // One scratch buffer sized for the worst-case tile; each tile gets its own trimmed copy
        // via compressed[..length].
        var compressed = new byte[LZ4Codec.MaximumOutputSize(TileSize * TileSize * 4)];
        var batchBytes = 0;
        var total = 0;

        // Every message carries the frame size and the same updateId. Only the last one, sent by
        // Flush(true), has EndOfUpdate set.
        async Task Flush(bool end)
        {
            var message = new ScreenUpdateMessage
            {
                Width = update.Width,
                Height = update.Height,
                MonitorIndex = update.MonitorIndex,
                UpdateId = updateId,
                EndOfUpdate = end,
                Tiles = [.. batch]
            };
            var bytes = MessagePackSerializer.Serialize(message, MsgPackOptions);
            total += bytes.Length;
            // If sending fails or is cancelled, the exception propagates and the remaining tiles
            // of this update are not sent.
            await viewer.Connection.SendAsync(MessageType.ScreenUpdate, bytes, ct).ConfigureAwait(false);
            batch.Clear();
            batchBytes = 0;
        }

        for (var i = 0; i < update.Tiles.Count; i++)
        {
            var (index, pixels) = update.Tiles[i];
            var x = index % tilesX * TileSize;
            var y = index / tilesX * TileSize;
            var w = Math.Min(TileSize, update.Width - x);
            var h = Math.Min(TileSize, update.Height - y);
            var length = LZ4Codec.Encode(pixels, 0, pixels.Length, compressed, 0, compressed.Length, LZ4Level.L00_FAST);
            // Example: 250,000 batched bytes plus a 15,000-byte tile exceeds 262,144, so the batch
            // is flushed first. A non-empty batch is required, so an oversized tile goes alone.
            if (batch.Count > 0 && batchBytes + length > TargetMessageBytes)
                await Flush(false).ConfigureAwait(false);
            batch.Add(new ScreenTileData { X = x, Y = y, Width = w, Height = h, Data = compressed[..length] });
            // Adds 24 bytes per tile as an estimate of per-record overhead.
            batchBytes += length + 24; // kayıt başlığının tahmini payı
        }

        await Flush(true).ConfigureAwait(false);
        return total;
    }

    public async ValueTask DisposeAsync()
    {
        // Stops capture first, then the viewers, waits up to 3 s for their send loops while
        // ignoring timeouts and faults, and finally drops the capture and the snapshot.
        await _loopLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCaptureAsync().ConfigureAwait(false);
            foreach (var viewer in _viewers.Values)
                viewer.Stop();
            // The tasks are collected before Clear, which empties the only source of them.
            var tasks = _viewers.Values.Select(v => v.Run).OfType<Task>().ToArray();
            _viewers.Clear();
            try
            {
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            _capture?.Dispose();
            _capture = null;
            lock (_frameLock)
                _picture = null;
        }
        finally
        {
            _loopLock.Release();
        }
    }

    /// <summary>
    /// Snapshot of the tiles taken for one viewer, with the frame size and monitor they belong to.
    /// </summary>
    private sealed record PendingUpdate(int Width, int Height, int MonitorIndex, List<(int Index, byte[] Pixels)> Tiles);

    /// <summary>Mevcut monitör görüntüsü; izleyiciler değişen kareleri kendi ilerlemelerine göre alır.</summary>
    private sealed class Picture
    {
        /// <summary>
        /// Full frame at 4 bytes per pixel, row-major with a stride of Width*4.
        /// </summary>
        private readonly byte[] _pixels;
        /// <summary>
        /// Merge counter starting at 0, so a tile version of 0 means the tile was never filled.
        /// </summary>
        private long _version;
        public Picture(int width, int height, int monitorIndex)
        {
            Width = width;
            Height = height;
            MonitorIndex = monitorIndex;
            // Ceiling division: 1920x1080 gives 30x17 = 510 tiles, and the last tile row is 56
            // pixels tall.
            TilesX = (width + TileSize - 1) / TileSize;
            TilesY = (height + TileSize - 1) / TileSize;
            Versions = new long[TilesX * TilesY];
            _pixels = new byte[width * height * 4];
        }
        public int Width { get; }
        public int Height { get; }
        public int MonitorIndex { get; }
        public int TilesX { get; }
        public int TilesY { get; }
        public int TileCount => TilesX * TilesY;
        public long[] Versions { get; }

        /// <summary>
        /// incoming must have the same layout and size as _pixels. Each call takes a new version
        /// even when nothing changes. Each tile is compared row by row, stopping at the first
        /// differing row, and a changed tile is copied in whole and stamped. Tiles never filled
        /// count as changed, so the first merge marks every tile.
        /// </summary>
        public int Merge(byte[] incoming)
        {
            var version = ++_version;
            var stride = Width * 4;
            var changed = 0;
            for (var ty = 0; ty < TilesY; ty++)
            {
                var y0 = ty * TileSize;
                var h = Math.Min(TileSize, Height - y0);
                for (var tx = 0; tx < TilesX; tx++)
                {
                    // x0 is a byte offset here, whereas CopyTile uses a pixel offset.
                    var x0 = tx * TileSize * 4;
                    // Edge tiles are narrower: with a width of 1000, the last column covers 40
                    // pixels, or 160 bytes.
                    var tileLength = Math.Min(TileSize, Width - tx * TileSize) * 4;
                    var idx = ty * TilesX + tx;
                    var differs = Versions[idx] == 0;
                    for (var row = 0; row < h && !differs; row++)
                    {
                        var offset = (y0 + row) * stride + x0;
                        differs = !incoming.AsSpan(offset, tileLength).SequenceEqual(_pixels.AsSpan(offset, tileLength));
                    }
                    if (differs)
                    {
                        for (var row = 0; row < h; row++)
                        {
                            var offset = (y0 + row) * stride + x0;
                            incoming.AsSpan(offset, tileLength).CopyTo(_pixels.AsSpan(offset, tileLength));
                        }
                        Versions[idx] = version;
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Packs the tile's rows contiguously with a stride of w*4 into a new array.
        /// </summary>
        public byte[] CopyTile(int index)
        {
            var tx = index % TilesX;
            var ty = index / TilesX;
            var x0 = tx * TileSize;
            var y0 = ty * TileSize;
            var w = Math.Min(TileSize, Width - x0);
            var h = Math.Min(TileSize, Height - y0);
            var output = new byte[w * h * 4];
            var stride = Width * 4;
            for (var row = 0; row < h; row++)
                _pixels.AsSpan((y0 + row) * stride + x0 * 4, w * 4).CopyTo(output.AsSpan(row * w * 4));
            return output;
        }
    }

    /// <summary>
    /// Per-connection state: cancellation, refresh throttling, and which tile versions this viewer
    /// has already received.
    /// </summary>
    private sealed class Viewer
    {
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// An int, not a bool, so it can be used with Interlocked.Exchange.
        /// </summary>
        public int RefreshRequested;
        public long LastRefreshAt = long.MinValue / 2;

        public Viewer(string peerId, StreamConnection connection)
        {
            PeerId = peerId;
            Connection = connection;
            SentVersions = [];
            // Capacity 1 with DropWrite means a pending signal absorbs further writes until the
            // reader takes it.
            Changes = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropWrite,
                SingleReader = true
            });
        }
        public string PeerId { get; }
        public StreamConnection Connection { get; }
        public CancellationToken Token => _cts.Token;
        public Task? Run { get; set; }
        /// <summary>
        /// Picture and SentVersions are changed only inside TakeUpdate under _frameLock.
        /// </summary>
        public Picture? Picture { get; set; }
        public long[] SentVersions { get; set; }
        public Channel<bool> Changes { get; }

        /// <summary>
        /// After Stop the channel is complete, so TryWrite just returns false.
        /// </summary>
        public void Signal() => Changes.Writer.TryWrite(true);
        /// <summary>
        /// Cancels the token and completes the channel so a reader waiting on Changes finishes; an
        /// already-disposed source is ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            Changes.Writer.TryComplete();
        }
    }
}
