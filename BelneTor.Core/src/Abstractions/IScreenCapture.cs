namespace BelneTor.Core.Abstractions;

public interface IScreenCapture : IDisposable
{
    /// <summary>
    /// Width and Height size the buffer TryCaptureRaw fills: 1920x1080 needs 1920*1080*4 =
    /// 8,294,400 bytes.
    /// </summary>
    int Width { get; }
    int Height { get; }

    /// <summary>Place the captured monitor occupies in the shared virtual desktop, in pixels. A primary
    /// monitor left of a secondary one gives it a negative origin, so this is signed.</summary>
    int OriginX { get; }
    int OriginY { get; }

    /// <summary>Enumerate the monitors this machine has. Static so a picker can show the list before any
    /// capture session exists; <see cref="Initialize"/> takes the index from this list. Default empty for
    /// platforms that have not implemented it.</summary>
    static virtual IReadOnlyList<MonitorInfo> GetMonitors() => [];

    /// <summary>
    /// monitorIndex is an Index from GetMonitors. That method is static virtual, so it is called on
    /// a type constrained to IScreenCapture, never on an instance.
    /// </summary>
    bool Initialize(int monitorIndex = 0);
    CapturedFrame CaptureFrame(TimeSpan timeout);

    /// <summary>Raw pixels for <paramref name="destination"/> (Width*Height*4). Returns false when the
    /// frame has not changed since the last one; the destination then keeps the previous pixels.</summary>
    bool TryCaptureRaw(TimeSpan timeout, byte[] destination);
    /// <summary>
    /// Asks for the next compressed frame to be a key frame, so a decoder that has lost state can
    /// restart from it.
    /// </summary>
    void ForceKeyFrame();

    /// <summary>Why <see cref="Initialize"/> last failed, in words fit to show the user, or null when
    /// there is nothing to say.</summary>
    string? LastError => null;
}

public sealed class CapturedFrame
{
    public required ReadOnlyMemory<byte> CompressedData { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required bool IsKeyFrame { get; init; }
    public required long Timestamp { get; init; }
    /// <summary>
    /// Defaults to 0 when not set, which is also Initialize's default monitor index.
    /// </summary>
    public int MonitorIndex { get; init; }
}

/// <summary>A physical monitor. <see cref="Index"/> is what <see cref="IScreenCapture.Initialize"/>
/// takes; the rest is what a picker needs to tell them apart before any of them is captured.</summary>
public sealed class MonitorInfo
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public bool IsPrimary { get; init; }

    /// <summary>Top-left corner in virtual desktop coordinates, for laying monitors out to scale.</summary>
    public int X { get; init; }
    public int Y { get; init; }
    public int RefreshRate { get; init; }
}
