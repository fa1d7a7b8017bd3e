using System.Runtime.InteropServices;

namespace BelneTor.Client.Services;

/// <summary>Whether this process runs as a Windows app package (Store/MSIX), which the Store keeps updated.</summary>
public static class PackageIdentity
{
    /// <summary>APPMODEL_ERROR_NO_PACKAGE: the process has no package identity.</summary>
    private const int NoPackage = 15700;

    public static bool IsPackaged()
    {
        // Package identity exists only on Windows 8 and later.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2)) return false;
        var length = 0;
        // A packaged process answers ERROR_INSUFFICIENT_BUFFER to the empty buffer.
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != NoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, IntPtr packageFullName);
}
