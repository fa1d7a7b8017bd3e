namespace BelneTor.Core.Models;
/// <summary>
/// A pending device-link request.
/// </summary>
/// <param name="UserCode">Code shown to the user</param>
/// <param name="DeviceCode">Code the device polls with</param>
/// <param name="VerificationUri">The URI to open to verify</param>
/// <param name="ExpiresAt">Time of expiration</param>
/// <param name="Interval">Polling interval</param>
public sealed record DeviceLinkTicket(
    string UserCode,
    string DeviceCode,
    Uri VerificationUri,
    DateTimeOffset ExpiresAt,
    TimeSpan Interval);

/// <summary>
/// How the device link ended.
/// </summary>
/// <param name="Status">Outcome of the link</param>
/// <param name="AccountEmail">(optional) Account the device was linked to</param>
/// <param name="Message">(optional) Message about it</param>
public sealed record DeviceLinkResult(
    DeviceLinkStatus Status,
    string? AccountEmail = null,
    string? Message = null);

public sealed class DeviceInfo
{
    /// <summary>
    /// Because it is required and init-only, every creation must set DeviceId, and it cannot change
    /// afterwards.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>Optional nickname shown in the relay peer list (never used for routing).</summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Most recent one-time password issued for this device.
    /// </summary>
    public string? CurrentOtp { get; set; }

    /// <summary>When <see cref="CurrentOtp"/> stops being accepted. Null means no OTP has been issued.</summary>
    public DateTime? OtpExpiry { get; set; }

    /// <summary>
    /// Hash of the device's password; never the plaintext.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;

    public bool IsOnline { get; set; }

    /// <summary>
    /// LastSeen is DateTime.MinValue until first set, and its Kind is not fixed here.
    /// </summary>
    public DateTime LastSeen { get; set; }

    /// <summary>
    /// IpAddress stays null and ListenPort zero until set.
    /// </summary>
    public string? IpAddress { get; set; }

    public int ListenPort { get; set; }
}
