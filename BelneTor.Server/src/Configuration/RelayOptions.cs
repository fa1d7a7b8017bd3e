using System.ComponentModel.DataAnnotations;

namespace BelneTor.Server.Configuration;

/// <summary>
/// Relay policy settings.
/// </summary>
public sealed class RelayOptions
{
    /// <summary>
    /// Binding section name. The upper limit of MaxBytesPerSecond is written with 16L because 16 ×
    /// 1024³ = 17,179,869,184 overflows int. The default of 4 × 1024 × 1024 is 4,194,304 bytes per
    /// second.
    /// </summary>
    public const string SectionName = "Relay";

    /// <summary>
    /// Master switch for the relay.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The WebSocket URL clients should dial.
    /// </summary>
    public string? PublicUrl { get; set; }

    /// <summary>
    /// Lifetime of a join ticket.
    /// </summary>
    [Range(5, 600)]
    public int TokenLifetimeSeconds { get; set; } = 60;

    /// <summary>
    /// Matched pairs that may be running at once.
    /// </summary>
    [Range(1, 100_000)]
    public int MaxConcurrentRelays { get; set; } = 50;

    /// <summary>
    /// Tickets that may be outstanding at once.
    /// </summary>
    [Range(2, 1_000_000)]
    public int MaxPendingTickets { get; set; } = 1000;

    /// <summary>
    /// Unpaired relays that may be waiting at once.
    /// </summary>
    [Range(1, 100_000)]
    public int MaxWaitingRelays { get; set; } = 200;

    /// <summary>
    /// Bandwidth budget in bytes per second.
    /// </summary>
    [Range(16 * 1024, 16L * 1024 * 1024 * 1024)]
    public long MaxBytesPerSecond { get; set; } = 4 * 1024 * 1024;

    /// <summary>
    /// Largest single relay message.
    /// </summary>
    [Range(1024, 16 * 1024 * 1024)]
    public int MaxMessageBytes { get; set; } = 64 * 1024;

    /// <summary>
    /// Range is 1 to 86,400 seconds (one day). The default is two minutes.
    /// </summary>
    [Range(1, 24 * 60 * 60)]
    public int IdleTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Failed join attempts tolerated per source address inside a window
    /// before it is throttled.
    /// </summary>
    [Range(1, 100_000)]
    public int BadTokenLimit { get; set; } = 10;

    /// <summary>
    /// Window for BadTokenLimit. The defaults allow 10 failures per 60 seconds.
    /// </summary>
    [Range(1, 24 * 60 * 60)]
    public int BadTokenWindowSeconds { get; set; } = 60;
}
