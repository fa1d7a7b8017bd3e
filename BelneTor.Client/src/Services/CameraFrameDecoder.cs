using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BelneTor.Client.Services;

/// <summary>
/// Decodes camera MJPEG on a pool thread and delivers <see cref="Bitmap"/>s on the
/// UI thread.
/// </summary>
/// <param name="onError">
/// Called at most once, with a short user-facing reason, when a frame first fails
/// to decode. Invoked on the thread that failed (the caller marshals).
/// </param>
public sealed class CameraFrameDecoder : IDisposable
{
    /// <summary>Frames are decoded straight to at most this width.</summary>
    public const int MaxDecodeWidth = 640;

    private readonly Action<Bitmap> _onDecoded;
    private readonly Action<string>? _onError;
    /// <summary>
    /// Holds only the newest undecoded frame; older ones are overwritten.
    /// </summary>
    private byte[]? _pending;
    /// <summary>
    /// Set to 1 while a Drain runs, so at most one decode is active.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set to 1 from posting a bitmap until the UI callback runs, so at most one bitmap waits on
    /// the UI thread.
    /// </summary>
    private int _uiPending;
    private int _errors;
    private volatile bool _disposed;

    public CameraFrameDecoder(Action<Bitmap> onDecoded, Action<string>? onError = null)
    {
        _onDecoded = onDecoded;
        _onError = onError;
    }

    /// <summary>
    /// Latest-wins: a frame submitted while another waits replaces it, so decoding
    /// throttles to the display rate instead of queueing every received frame.
    /// </summary>
    public void Submit(byte[] jpeg)
    {
        if (_disposed) return;
        Interlocked.Exchange(ref _pending, jpeg);
        // The frame is published before claiming _running, so a Drain that is just finishing sees
        // it in its loop-end recheck.
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            Task.Run(Drain);
    }

    private void Drain()
    {
        do
        {
            byte[]? frame;
            while (!_disposed && (frame = Interlocked.Exchange(ref _pending, null)) is not null)
            {
                // Keep only the newest frame while the UI is busy.
                if (Volatile.Read(ref _uiPending) == 1)
                {
                    // Puts the frame back only if no newer one arrived in the meantime.
                    Interlocked.CompareExchange(ref _pending, frame, null);
                    Thread.Sleep(5);
                    continue;
                }
                var bitmap = Decode(frame);
                if (bitmap is not null)
                {
                    Volatile.Write(ref _uiPending, 1);
                    Dispatcher.UIThread.Post(() =>
                    {
                        Volatile.Write(ref _uiPending, 0);
                        if (_disposed)
                        {
                            // A bitmap arriving after Dispose is released here. Otherwise
                            // ownership passes to the callback.
                            bitmap.Dispose();
                            return;
                        }
                        _onDecoded(bitmap);
                    });
                }
            }
            // Release, then recheck: a Submit that saw _running as 1 just before this leaves a
            // frame that this loop reclaims.
            Volatile.Write(ref _running, 0);
        } while (!_disposed && Volatile.Read(ref _pending) is not null &&
                 Interlocked.CompareExchange(ref _running, 1, 0) == 0);
    }

    private Bitmap? Decode(byte[] jpeg)
    {
        try
        {
            using var ms = new MemoryStream(jpeg, writable: false);
            // Decoding straight to the target width keeps the bitmap small.
            return Bitmap.DecodeToWidth(ms, MaxDecodeWidth, BitmapInterpolationMode.MediumQuality);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the first failure is reported, and later bad frames are dropped silently.
            if (Interlocked.Increment(ref _errors) == 1)
                _onError?.Invoke("Kamera karesi çözülemedi: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// A decode already in progress still completes, and its bitmap is disposed on the UI thread.
    /// </summary>
    public void Dispose() => _disposed = true;
}
