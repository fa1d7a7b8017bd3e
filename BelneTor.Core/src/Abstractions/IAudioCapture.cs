namespace BelneTor.Core.Abstractions;

/// <summary>One Opus packet plus the format it was encoded at.</summary>
public sealed class CapturedAudio
{
    /// <summary>
    /// Opus bytes only; SampleRate, Channels and FrameSize say how to decode them, so a receiver
    /// reads the format from each packet, not from the capture.
    /// </summary>
    public byte[] OpusData { get; init; } = [];
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public int FrameSize { get; init; }
    /// <summary>Capture time of the packet.</summary>
    public long Timestamp { get; init; }

    /// <summary>Peak amplitude of this packet, normalized to 0..1. Unset (0) when the sender did not
    /// measure it.</summary>
    public float Peak { get; init; }
}

/// <summary>
/// ExcludesOwnAudio has a default body, so a platform capture implements it only when it can leave
/// its own output out.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>Whether this capture leaves out the machine's own audio output. False unless a capture
    /// overrides it.</summary>
    public bool ExcludesOwnAudio => false;

    /// <summary>What this is sampled at.</summary>
    int SampleRate { get; }
    int Channels { get; }
    bool IsCapturing { get; }

    event Action<CapturedAudio>? AudioCaptured;

    bool Start();
    void Stop();
}
