using System.Reflection;

namespace BelneTor.Core;

/// <summary>The running build's version, taken from the version the build files set.</summary>
public static class AppInfo
{
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var informational = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(informational))
            return typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // Build metadata (+commit) is cut off; it plays no part in ordering.
        var plus = informational.IndexOf('+');
        return plus < 0 ? informational : informational[..plus];
    }
}
