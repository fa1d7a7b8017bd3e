namespace BelneTor.Core.Models;

/// <summary>What a plan is allowed to do.</summary>
public sealed class FeaturePermissions
{
    /// <summary>Most concurrently registered devices. Negative means unlimited.</summary>
    public int MaxDevices { get; set; } = 2;

    /// <summary>File-transfer budget per plan. Negative means unlimited.</summary>
    public int MaxTransferMB { get; set; } = 1024;

    /// <summary>
    /// Enterprise sets this to -1.
    /// </summary>
    public int MaxRecordingFps { get; set; } = 30;

    /// <summary>
    /// Highest recording resolution the plan allows.
    /// </summary>
    public string MaxRecordingResolution { get; set; } = "1080p";

    public bool VideoCall { get; set; }

    public bool UnattendedAccess { get; set; } = true;

    /// <summary>How many devices may have unattended access turned on. Negative means unlimited.</summary>
    public int UnattendedMaxDevices { get; set; } = 1;

    public bool AudioMicrophone { get; set; } = true;

    public bool AudioSystem { get; set; } = true;

    public bool Watermark { get; set; }

    public bool CommercialUse { get; set; }

    public bool CustomThemes { get; set; }

    public bool DetailedLogs { get; set; }

    public bool PrioritySupport { get; set; }

    public bool EarlyAccess { get; set; }

    /// <summary>
    /// Most participants in a meeting, this device included.
    /// </summary>
    public int MaxMeetingParticipants { get; set; } = 2;

    /// <summary>
    /// Only negative values mean unlimited; zero is a limit that allows nothing.
    /// </summary>
    public bool IsUnlimitedDevices => MaxDevices < 0;

    public bool IsUnlimitedTransfer => MaxTransferMB < 0;

    /// <summary>
    /// Free is just the initializer defaults: 2 devices, 1,024 MB, 30 fps at 1080p, one unattended
    /// device, 2 meeting participants, no video call and no watermark.
    /// </summary>
    public static FeaturePermissions Free() => new();

    /// <summary>
    /// The Pro plan's permissions.
    /// </summary>
    public static FeaturePermissions Pro() => new()
    {
        MaxDevices = 3,
        MaxTransferMB = -1,
        MaxRecordingFps = 60,
        MaxRecordingResolution = "4k",
        VideoCall = true,
        UnattendedAccess = true,
        UnattendedMaxDevices = -1,
        AudioMicrophone = true,
        AudioSystem = true,
        CommercialUse = true,
        CustomThemes = true,
        DetailedLogs = true,
        EarlyAccess = true,
        MaxMeetingParticipants = 4,
    };

    /// <summary>
    /// Enterprise differs from Pro in 5 devices, a recording fps of -1, "original" resolution and
    /// PrioritySupport. Both leave Watermark false.
    /// </summary>
    public static FeaturePermissions Enterprise() => new()
    {
        MaxDevices = 5,
        MaxTransferMB = -1,
        MaxRecordingFps = -1,
        MaxRecordingResolution = "original",
        VideoCall = true,
        UnattendedAccess = true,
        UnattendedMaxDevices = -1,
        AudioMicrophone = true,
        AudioSystem = true,
        CommercialUse = true,
        CustomThemes = true,
        DetailedLogs = true,
        PrioritySupport = true,
        EarlyAccess = true,
        MaxMeetingParticipants = 4,
    };
}
