/*
 * Answers plan-based permission questions by reading flags and limits from the current
 * LicenseInfo's Features, starting from the free default. Every property and check reads _license
 * afresh, so assigning License switches all answers at once. CheckFeature maps a few string names
 * onto these checks for the UI and allows any name it does not map.
 */
using System;
using System.Linq;
using BelneTor.Core.Models;

namespace BelneTor.Core.Services;

/// <summary>
/// Lisans planına göre özellik geçidi.
/// </summary>
public sealed class FeatureGate
{
    public FeatureGate()
    {
        // Default: free tier.
        _license = LicenseInfo.FreeDefault();
    }

    // ── License ──────────────────────────────────────────────────────────────

    public LicenseInfo License
    {
        get => _license;
        // A null value restores the free default instead of being stored.
        set => _license = value ?? LicenseInfo.FreeDefault();
    }
    private LicenseInfo _license;

    public FeaturePermissions Features => _license.Features;
    public bool IsPaid => _license.IsPaid;
    public bool IsFree => !_license.IsPaid;
    public bool IsTrial => _license.IsTrial;
    /// <summary>
    /// The cap is rebuilt from Features on every read.
    /// </summary>
    public VideoQualityCap VideoCap => VideoQualityCap.From(Features);

    // ── Temel özellik kontrolü ────────────────────────────────────────────────

    public bool CanUseVideoCall() => Features.VideoCall;

    public bool AccountRequired => _license.AccountRequired;

    /// <summary>Kaç kişi aynı anda oturumda olabilir (oda başına yerel üst limit).</summary>
    public int MaxMeetingParticipants => Math.Max(2, Features.MaxMeetingParticipants);

    /// <summary>
    /// Host dahil toplam kişi sayısı. Host zaten bir katılımcı olduğundan,
    /// yeni bir izleyiciyi kabul etmek için toplam (host + viewers + 1) ≤ MaxMeetingParticipants olmalıdır.
    /// </summary>
    public bool CanAcceptParticipant(int currentViewers)
    {
        // MaxMeetingParticipants has a floor of 2. At that floor, 0 viewers gives 1 + 0 + 1 = 2,
        // which is accepted, and 1 viewer gives 3, which is refused. With a limit of 5, up to 3
        // current viewers pass.
        var total = 1 + currentViewers + 1; // host + mevcut izleyiciler + yeni izleyici
        return total <= MaxMeetingParticipants;
    }

    public bool CanAddDevice(int currentCount)
    {
        // The unlimited flag wins whatever MaxDevices holds. Otherwise the comparison is strict:
        // with MaxDevices 3, counts 0 to 2 pass, so a third device can be added but a fourth
        // cannot.
        if (Features.IsUnlimitedDevices) return true;
        return currentCount < Features.MaxDevices;
    }

    public bool CanTransferFile(long fileSizeMB)
    {
        // The limit is inclusive, so a size of exactly MaxTransferMB is allowed. The caller passes
        // the size in whole megabytes.
        if (Features.IsUnlimitedTransfer) return true;
        return fileSizeMB <= Features.MaxTransferMB;
    }

    /// <summary>
    /// Both values pass straight through from Features. The resolution keeps whatever string format
    /// the license supplies.
    /// </summary>
    public int GetMaxRecordingFps() => Features.MaxRecordingFps;
    public string GetMaxResolution() => Features.MaxRecordingResolution;

    // ── Unattended / Ses-Görüntü ──────────────────────────────────────────

    public bool CanUseUnattendedAccess() => Features.UnattendedAccess;
    public bool CanAddUnattendedDevice(int currentCount)
    {
        // Any negative limit counts as unlimited here, unlike CanAddDevice, which relies on a
        // separate flag.
        if (Features.UnattendedMaxDevices < 0) return true;
        return currentCount < Features.UnattendedMaxDevices;
    }
    public bool CanUseMicrophone() => Features.AudioMicrophone;
    public bool CanUseSystemAudio() => Features.AudioSystem;
    public bool HasWatermark() => Features.Watermark;
    public bool CanUseCustomThemes() => Features.CustomThemes;
    public bool CanUseCommercially() => Features.CommercialUse;

    // ── Destek önceliği ──

    public bool HasDetailedLogs() => Features.DetailedLogs;
    /// <summary>
    /// Priority support and early access have no name in CheckFeature, so looking them up by name
    /// there always returns allowed.
    /// </summary>
    public bool HasPrioritySupport() => Features.PrioritySupport;
    public bool HasEarlyAccess() => Features.EarlyAccess;

    // ── Toplu kontrol ─────────────────────────────────────────────────────────

    /// <summary>Feature adı string olarak kontrol et (UI için).</summary>
    public (bool Allowed, string? Reason) CheckFeature(string featureName) => featureName switch
    {
        "microphone"     when !CanUseMicrophone()      => (false, "Sesli konuşma bu planda kapalı"),
        "video_call"     when !CanUseVideoCall()       => (false, "Görüntülü konuşma Pro özelliği"),
        "custom_themes"  when !CanUseCustomThemes()    => (false, "Özel temalar Pro özelliği"),
        "commercial_use" when !CanUseCommercially()    => (false, "Ticari kullanım Pro gerektirir"),
        "detailed_logs"  when !HasDetailedLogs()       => (false, "Ayrıntılı günlükler Pro özelliği"),
        _ => (true, null),
    };
}
