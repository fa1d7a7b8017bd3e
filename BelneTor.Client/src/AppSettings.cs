using System.IO;
using System.Text.Json;

namespace BelneTor.Client;

/// <summary>
/// User settings, kept as JSON under LocalApplicationData/BelneTor like the other stores.
/// </summary>
public sealed class AppSettings
{
    private static readonly string StorageDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor");
    private static readonly string FilePath = Path.Combine(StorageDir, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // General
    public string Theme { get; set; } = "dark";
    /// <summary>
    /// Evaluated per new instance, so a file without DeviceName gets the current machine's name.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    public bool EnableUpnp { get; set; }
    public bool UnattendedAccessEnabled { get; set; }
    public string? UnattendedPasswordHash { get; set; }
    public int SessionTimeoutMinutes { get; set; }
    public string SpeakerIndicator { get; set; } = "left";

    // Session devices
    public int ShareMonitorIndex { get; set; }
    public int SessionMicrophoneIndex { get; set; }
    public string? CameraDevice { get; set; }

    // Recording
    public string RecordingPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) is { Length: > 0 } videos
            ? videos
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "BelneTor");
    public string RecordingFormat { get; set; } = "mp4";
    public string RecordingQuality { get; set; } = "high";
    public string VideoCodec { get; set; } = "libx264";
    public int VideoBitrate { get; set; } = 8000;
    public int AudioBitrate { get; set; } = 192;
    public int RecordingFps { get; set; } = 30;
    public int RecordingResolution { get; set; }
    public string RecordingAspectRatio { get; set; } = "original";
    public int CropTop { get; set; }
    public int CropBottom { get; set; }
    public int CropLeft { get; set; }
    public int CropRight { get; set; }
    public string OverlayText { get; set; } = "";
    public string OverlayLogoPath { get; set; } = "";
    public string OverlayPosition { get; set; } = "bottom-right";
    public int OverlayFontSize { get; set; } = 24;
    public int OverlayLogoSize { get; set; } = 80;
    public bool RecordSystemAudio { get; set; } = true;
    public bool RecordMicrophone { get; set; }
    public int MicrophoneDeviceIndex { get; set; }
    public bool RecordCursor { get; set; } = true;
    public double CursorScale { get; set; } = 1.0;
    public bool CursorRingsOnCtrl { get; set; }

    // Streaming studio
    public string StreamPlatform { get; set; } = "twitch";
    public Dictionary<string, string> StreamServers { get; set; } = new();
    public Dictionary<string, string> StreamHotkeys { get; set; } = new();
    public int StreamResolution { get; set; } = 1080;
    public string StreamAspect { get; set; } = "16:9";
    public int StreamFps { get; set; } = 60;
    public int StreamVideoBitrate { get; set; } = 6000;
    public int StreamAudioBitrate { get; set; } = 160;
    public string StreamEncoder { get; set; } = "libx264";
    public string StreamX264Preset { get; set; } = "veryfast";
    public bool StreamSystemAudio { get; set; } = true;
    public bool StreamMicrophone { get; set; }
    public int StreamMicDeviceIndex { get; set; }
    public double StreamSystemVolume { get; set; } = 1.0;
    public double StreamMicVolume { get; set; } = 1.0;
    public bool StreamAutoReconnect { get; set; } = true;

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and also falls back to the
            // defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    /// <summary>
    /// IO and access failures are swallowed, so a caller cannot tell that a save did not happen;
    /// other exceptions still propagate.
    /// </summary>
    public void Save()
    {
        try
        {
            // Needed on the first save, when the BelneTor folder does not exist yet; it does
            // nothing if the folder is already there.
            Directory.CreateDirectory(StorageDir);
            // Writing to a side file first means a crash mid-write leaves the previous
            // settings.json whole; the move then replaces it in one step.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
