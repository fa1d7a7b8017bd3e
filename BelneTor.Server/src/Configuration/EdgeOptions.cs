using System.ComponentModel.DataAnnotations;

namespace BelneTor.Server.Configuration;

/// <summary>
/// Network policy: which origins may talk to the signalling hub and which
/// proxies the client address may be read from.
/// </summary>
public sealed class EdgeOptions
{
    /// <summary>
    /// Binding section name. The upgraded limit counts a subset of the connections, so it should
    /// stay at or below MaxConcurrentConnections. The defaults are 2000 of 4000.
    /// </summary>
    public const string SectionName = "Edge";

    /// <summary>
    /// Origins allowed to open the signalling sockets from a browser.
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = new();

    /// <summary>
    /// Proxies whose forwarding headers are trusted, as IP addresses or CIDR
    /// ranges ("10.0.0.1", "10.0.0.0/8").
    /// </summary>
    public List<string> TrustedProxies { get; set; } = new();

    /// <summary>
    /// Connections the listening socket will accept at once.
    /// </summary>
    [Range(10, 1_000_000)]
    public int MaxConcurrentConnections { get; set; } = 4000;

    /// <summary>
    /// How many of those connections may hold an upgraded socket at once.
    /// </summary>
    [Range(10, 1_000_000)]
    public int MaxConcurrentUpgradedConnections { get; set; } = 2000;
}
