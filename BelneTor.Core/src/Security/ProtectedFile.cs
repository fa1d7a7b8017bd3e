/*
 * Encrypts and decrypts whole files with Windows DPAPI under the current user, mixing in
 * caller-supplied entropy; writes go to a .tmp sibling that is then moved over the target. Crypto,
 * IO and access errors become false or null instead of exceptions.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BelneTor.Core.Security;

/// <summary>Atomic DPAPI file helpers shared by the per-user secret stores: temp-file write then replace,
/// bounded reads, corruption degrades to "no secret" rather than a crash.</summary>
internal static class ProtectedFile
{
    [SupportedOSPlatform("windows")]
    public static bool Write(string path, byte[] plain, byte[] entropy)
    {
        var temp = path + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Only the leftover temp file is removed; the target keeps its previous contents.
            TryDelete(temp);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    public static byte[]? Read(string path, byte[] entropy, int maxFileBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // Length is checked before reading, so a file over maxFileBytes is never loaded or
            // decrypted.
            if (!info.Exists || info.Length > maxFileBytes) return null;
            return ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
