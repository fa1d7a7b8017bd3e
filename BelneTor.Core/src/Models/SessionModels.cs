/*
 * Data shapes for saved devices, live sessions and session history, mostly plain settable
 * properties so they can round-trip through System.Text.Json. SavedDevice builds a display label
 * from its alias and a formatted id, and history entries write their enums as names rather than
 * numbers.
 */
using System.Text.Json.Serialization;
using BelneTor.Core.Protocol;

namespace BelneTor.Core.Models;

public sealed class SavedDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string? MacAddress { get; set; }
    public DateTime AddedAtUtc { get; set; }
    public DateTime? LastConnectedUtc { get; set; }

    /// <summary>
    /// Computed on every read and kept out of JSON; a blank or whitespace alias shows only the
    /// formatted id, otherwise the alias is followed by the id in parentheses.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Alias)
            ? FormatId(DeviceId)
            : $"{Alias} ({FormatId(DeviceId)})";

    /// <summary>
    /// Strips dashes and spaces, then splits into groups of three, three and the rest, but only
    /// when the remaining length equals Core.DeviceId.Length; any other input comes back unchanged,
    /// separators included.
    /// </summary>
    private static string FormatId(string id)
    {
        var digits = id.Replace("-", "").Replace(" ", "");
        return digits.Length == Core.DeviceId.Length
            ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
            : id;
    }
}

public sealed class SessionInfo
{
    public required string SessionId { get; init; }
    public required string HostDeviceId { get; init; }
    public required string ViewerDeviceId { get; init; }
    public ConnectionPermissions GrantedPermissions { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is created, while State starts as Pending.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? EndedAt { get; set; }
    public SessionState State { get; set; } = SessionState.Pending;
}

public enum SessionState
{
    Pending,
    Active,
    Disconnected,
    Ended
}

public sealed class SessionHistoryEntry
{
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SessionDirection Direction { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SessionResult Result { get; set; }
}

public enum SessionDirection
{
    Incoming,
    Outgoing
}

public enum SessionResult
{
    Active,
    Completed,
    Rejected,
    Failed
}

public enum DeviceLinkStatus
{
    Linked,
    Expired,
    Denied,
    Failed
}
