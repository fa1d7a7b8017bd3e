using System.ComponentModel.DataAnnotations;

namespace BelneTor.Server.Configuration;

/// <summary>
/// Server policy settings.
/// </summary>
public sealed class SignalingOptions
{
    /// <summary>
    /// Binding section name. The Range attributes take effect only if data-annotation validation is
    /// enabled when the options are registered. The hub falls back to these defaults when no
    /// options are registered, giving 120 seconds for the host, 10 requests per viewer and 20 per
    /// host each minute.
    /// </summary>
    public const string SectionName = "Signaling";

    /// <summary>
    /// Where registrations are persisted.
    /// </summary>
    public string? StateFile { get; set; }

    /// <summary>
    /// Days a device may stay away before the server stops tracking it.
    /// </summary>
    [Range(1, 3650)]
    public int DeviceRetentionDays { get; set; } = 180;

    /// <summary>
    /// Upper bound on remembered devices.
    /// </summary>
    [Range(100, 10_000_000)]
    public int MaxDevices { get; set; } = 200_000;

    /// <summary>
    /// Sign-up rate per source address.
    /// </summary>
    [Range(1, 100_000)]
    public int NewDevicesPerAddressPerHour { get; set; } = 30;

    /// <summary>
    /// How long the host may take to consider a connection request.
    /// </summary>
    [Range(5, 600)]
    public int HostResponseTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Connection requests one device may originate per minute.
    /// </summary>
    [Range(1, 1000)]
    public int ConnectRequestsPerViewerPerMinute { get; set; } = 10;

    /// <summary>
    /// Connection requests a host may receive per minute.
    /// </summary>
    [Range(1, 1000)]
    public int ConnectRequestsPerHostPerMinute { get; set; } = 20;

    /// <summary>
    /// Sessions that may be pending or active at once.
    /// </summary>
    [Range(100, 1_000_000)]
    public int MaxSessions { get; set; } = 20_000;

    /// <summary>
    /// Longest a session may stay registered even if neither peer reports it
    /// ended.
    /// </summary>
    [Range(1, 720)]
    public int MaxSessionHours { get; set; } = 24;

    /// <summary>
    /// Whether unauthenticated sign-up is accepted at all.
    /// </summary>
    public bool AllowLegacyRegistration { get; set; } = true;
}
