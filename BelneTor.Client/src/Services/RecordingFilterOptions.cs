namespace BelneTor.Client.Services;

/// <summary>
/// What FFmpeg does to each recorded frame: crop, aspect crop, scale, then text and logo on top.
/// Zero crops, "original" aspect, empty text/logo and a TargetHeight of 0 leave the frame as it is.
/// </summary>
public sealed class RecordingFilterOptions
{
    public int CropTop { get; init; }
    public int CropBottom { get; init; }
    public int CropLeft { get; init; }
    public int CropRight { get; init; }
    /// <summary>"original", "16:9", "9:16", "1:1", "4:5" or "4:3".</summary>
    public string AspectRatio { get; init; } = "original";
    public string OverlayText { get; init; } = "";
    public string OverlayLogoPath { get; init; } = "";
    public int OverlayLogoSourceWidth { get; init; }
    public int OverlayLogoSourceHeight { get; init; }
    /// <summary>"top-left", "top-right", "bottom-left", "bottom-right" or "center".</summary>
    public string OverlayPosition { get; init; } = "bottom-right";
    public int OverlayFontSize { get; init; } = 24;
    /// <summary>Longer side of the logo in output pixels.</summary>
    public int OverlayLogoSize { get; init; } = 80;
    /// <summary>Output height; 0 keeps the cropped height.</summary>
    public int TargetHeight { get; init; }
}
