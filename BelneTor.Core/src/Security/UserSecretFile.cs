/*
 * Writes and reads small per-user secret files: on Windows through ProtectedFile's DPAPI helpers,
 * elsewhere as unencrypted bytes in a file created with owner read and write permissions. Reads
 * return null for missing, oversized or unreadable files; writes return false on IO or access
 * errors.
 */
using System.Runtime.Versioning;

namespace BelneTor.Core.Security;

/// <summary>Cross-platform per-user secret file: DPAPI on Windows, and off Windows a plain atomic file
/// created readable and writable by its owner only.</summary>
internal static class UserSecretFile
{
    public static bool Write(string path, byte[] data, byte[] entropy)
    {
        if (!OperatingSystem.IsWindows()) return WriteOwnerOnly(path, data);
        return ProtectedFile.Write(path, data, entropy);
    }

    public static byte[]? Read(string path, byte[] entropy, int maxBytes = 4096)
    {
        // Off Windows the entropy is unused and the bytes come back exactly as stored.
        if (OperatingSystem.IsWindows()) return ProtectedFile.Read(path, entropy, maxBytes);
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length <= maxBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Delete(string path)
    {
        ProtectedFile.TryDelete(path);
    }

    [UnsupportedOSPlatform("windows")]
    private static bool WriteOwnerOnly(string path, byte[] data)
    {
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UnixCreateMode sets owner-only permissions when the temp file is created, and the
            // move below carries that file over the target.
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                stream.Write(data);
            }
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // ProtectedFile.TryDelete only deletes a file and uses no Windows API, so it serves
            // here too.
            ProtectedFile.TryDelete(temp);
            return false;
        }
    }
}
