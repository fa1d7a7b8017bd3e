using Avalonia.Threading;
using BelneTor.Capture;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Models;
using BelneTor.Core.Security;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Injection seams for <see cref="StudioController"/> so studio flows can run without a real
/// capture/encoder/keyboard hook. Anything left null falls back to the real service.
/// </summary>
public sealed record StudioControllerOptions
{
    /// <summary>
    /// The default ignores the int argument and always calls ScreenCaptureFactory.Create(); a test
    /// factory can use it to return a different capture per value.
    /// </summary>
    public Func<int, IScreenCapture> CaptureFactory { get; init; } = _ => ScreenCaptureFactory.Create();

    /// <summary>
    /// A method group rather than a cached list, so monitors are re-enumerated on every call.
    /// </summary>
    public Func<IReadOnlyList<MonitorInfo>> MonitorProvider { get; init; } = ScreenCaptureFactory.GetMonitors;

    /// <summary>
    /// The result is nullable, so callers must handle a null bitmap.
    /// </summary>
    public Func<string, StudioBitmap?> ImageDecoder { get; init; } = StudioImageDecoder.Decode;

    /// <summary>Session store; null = the real on-disk store.</summary>
    public StudioStore? Store { get; init; }

    /// <summary>Stream-key store; null = the real on-disk store.</summary>
    public StreamKeyStore? KeyStore { get; init; }

    /// <summary>RTMP node store; null = the real on-disk store.</summary>
    public StreamServerStore? ServerStore { get; init; }

    /// <summary>UI-thread dispatcher; null = Avalonia's UI thread (synchronous in tests).</summary>
    public Action<Action>? Post { get; init; }

    public string? FfmpegPath { get; init; }

    /// <summary>Whether to auto-enumerate mic/system-audio devices on start (off in tests).</summary>
    public bool CaptureAudioDevices { get; init; } = true;

    /// <summary>Whether to register the global pause/end hotkeys (off in tests).</summary>
    public bool RegisterHotkeys { get; init; } = true;

    /// <summary>Policy-driven transmit-quality cap (content severity + community standards). Null = no cap.</summary>
    public Func<VideoQualityCap>? VideoCap { get; init; }
}
