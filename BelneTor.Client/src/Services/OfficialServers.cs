namespace BelneTor.Client.Services;

/// <summary>
/// Public BelneTor servers in order of preference; the local development server replaces them under --local-server.
/// </summary>
public static class OfficialServers
{
    /// <summary>
    /// Set by the --local-server command-line flag.
    /// </summary>
    public static bool UseLocalServer { get; } = Environment.GetCommandLineArgs()
        .Contains("--local-server", StringComparer.OrdinalIgnoreCase);

    public const string LocalDevelopment = "http://localhost:5050";

    public static readonly IReadOnlyList<string> Public =
    [
        "https://baglan.relay.example",
        "https://fallback.relay.example",
    ];

    /// <summary>
    /// With --local-server only the localhost server is tried, never the public list.
    /// </summary>
    public static IReadOnlyList<string> Candidates =>
        UseLocalServer ? [LocalDevelopment] : Public;

    /// <summary>
    /// Shows just the host name; any string that is not an absolute URI gets the generic label.
    /// </summary>
    public static string Describe(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "BelneTor sunucusu";
}
