using BelneTor.Core.Abstractions;

namespace BelneTor.Client.Services.Studio;

/// <summary>Engine construction options.</summary>
public sealed record StudioEngineOptions
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Fps { get; init; }
    public required Func<int, IScreenCapture> CaptureFactory { get; init; }
    public required Func<string, StudioBitmap> ImageDecoder { get; init; }
    /// <summary>
    /// Each call can return a fresh monitor list.
    /// </summary>
    public required Func<IReadOnlyList<MonitorInfo>> MonitorProvider { get; init; }
    public double CursorScale { get; init; } = 1.0;
    public bool CursorRings { get; init; } = true;
    /// <summary>
    /// A delegate rather than a string, so the ffmpeg lookup runs only when invoked, not when the
    /// options are built.
    /// </summary>
    public Func<string?> FfmpegPath { get; init; } = FfmpegRecorder.FindFfmpeg;
}

/// <summary>Live render counters.</summary>
public sealed record StudioEngineStats(
    double RenderMsAverage, double RenderMsMax, long Frames,
    long LateFrames, long SkippedFrames);
