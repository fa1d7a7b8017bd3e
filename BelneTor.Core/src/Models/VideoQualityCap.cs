using BelneTor.Core.Protocol;

namespace BelneTor.Core.Models;

/// <summary>
/// Ceiling on a watched stream's resolution and frame rate, derived from what the account's
/// <see cref="FeaturePermissions"/> grant.
/// </summary>
public readonly record struct VideoQualityCap(int MaxHeight, int MaxFps)
{
    /// <summary>No cap, for tenants that grant unlimited resolution and frame rate.</summary>
    public static VideoQualityCap None { get; } = new(0, 0);

    /// <summary>
    /// Either limit alone counts; 0 in a field means that field is unlimited.
    /// </summary>
    public bool IsLimited => MaxHeight > 0 || MaxFps > 0;

    public static VideoQualityCap From(FeaturePermissions features)
    {
        // Case and surrounding spaces are ignored (" 4K " gives 2160); null or any other label
        // leaves height uncapped.
        var height = features.MaxRecordingResolution?.Trim().ToLowerInvariant() switch
        {
            "720p" => 720,
            "1080p" => 1080,
            "1440p" => 1440,
            "4k" or "2160p" => 2160,
            _ => 0
        };
        // Zero or negative FPS means no frame-rate cap.
        return new(height, features.MaxRecordingFps > 0 ? features.MaxRecordingFps : 0);
    }

    public int ClampFps(int fps) => MaxFps > 0 && fps > MaxFps ? MaxFps : fps;

    /// <param name="requested">Height the peer asked for; 0 keeps the capture source's own height.</param>
    /// <param name="sourceHeight">Height of the capture source, substituted when <paramref name="requested"/> is 0.</param>
    public int ClampHeight(int requested, int sourceHeight)
    {
        if (MaxHeight <= 0) return requested;
        var asked = requested > 0 ? requested : sourceHeight;
        // With MaxHeight 1080: requested 1440 gives 1080; requested 0 on a 1440 source gives 1080;
        // requested 0 on a 720 source stays 0, keeping the source height.
        return asked > MaxHeight ? MaxHeight : requested;
    }

    public string Describe() => (MaxHeight, MaxFps) switch
    {
        (0, 0) => "",
        (_, 0) => $"{MaxHeight}p",
        (0, _) => $"{MaxFps} FPS",
        _ => $"{MaxHeight}p {MaxFps} FPS"
    };
}
