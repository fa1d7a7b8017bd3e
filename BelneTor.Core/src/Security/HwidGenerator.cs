using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Core.Security;

/// <summary>
/// Generates a stable hardware-based identifier for license binding.
/// Uses machine name, processor count, OS architecture, user name and, on Windows,
/// the system drive's total size.
/// </summary>
public static class HwidGenerator
{
    /// <summary>
    /// Computed once per process. A racing first call only repeats the same computation.
    /// </summary>
    private static string? _cached;

    public static string GetHwid()
    {
        if (_cached != null) return _cached;

        var sb = new StringBuilder(256);
        sb.Append(Environment.MachineName);
        sb.Append('|');
        sb.Append(Environment.ProcessorCount);
        sb.Append('|');
        sb.Append(RuntimeInformation.OSArchitecture);
        sb.Append('|');
        sb.Append(Environment.UserName);

        // System drive total size — avoids a WMI dependency.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                // Falls back to "C:" if SystemDrive is unset. If reading the drive fails, the size
                // is left out, which gives a different id from a run where it succeeded.
                var drive = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:");
                sb.Append('|');
                sb.Append(drive.TotalSize);
            }
            catch { }
        }

        // Takes the first 16 bytes of SHA-256, giving 32 uppercase hex characters. Renaming the
        // machine or running as another user changes the id.
        _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))[..16]);
        return _cached;
    }
}
