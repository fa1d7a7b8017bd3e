using System;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// FramesOffline does not count toward DropPercent; for example, 990 sent and 10 dropped give 1.0.
/// </summary>
public sealed record StudioOutputStats(StudioOutputState State, TimeSpan Elapsed, double BitrateKbps,
    long FramesSent, long FramesDropped, long FramesOffline, int Reconnects, double EncoderSpeed, string? LastError)
{
    /// <summary>Dropped frames as a percentage of all frames sent or dropped.</summary>
    public double DropPercent => FramesSent + FramesDropped == 0
        ? 0
        : 100.0 * FramesDropped / (FramesSent + FramesDropped);
}
