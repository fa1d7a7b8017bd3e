using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Core.Security;

/// <summary>Encrypts a locally-stored stream API key with the Windows user's data-protection key and
/// writes it atomically. Only the owning Windows account can decrypt it. Non-Windows callers get an inert
/// store.</summary>
public sealed class StreamKeyStore
{
    public const int MaxKeyLength = 512;
    private readonly string _path;

    public StreamKeyStore(string? path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor", "stream.key");

    public static bool IsSupported => OperatingSystem.IsWindows();
    /// <summary>
    /// True whenever the file exists, even if it would not decrypt or holds an invalid key.
    /// </summary>
    public bool HasKey => File.Exists(_path);

    /// <summary>Stream keys are short single-token strings; reject anything else rather than storing a blob
    /// that could be mistaken for an arbitrary protected secret.</summary>
    public static bool IsValidKey(string? key) => key is { Length: > 0 and <= MaxKeyLength } && key.All(c => c is > ' ' and < (char)127);

    public bool Save(string key)
    {
        // Off Windows nothing is written and the call returns false.
        if (!OperatingSystem.IsWindows() || !IsValidKey(key)) return false;
        return SaveWindows(key);
    }

    [SupportedOSPlatform("windows")]
    private bool SaveWindows(string key)
    {
        var plain = Encoding.UTF8.GetBytes(key);
        // The plain bytes are wiped whether the write succeeds or throws.
        try { return ProtectedFile.Write(_path, plain, Entropy); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public string? Load()
    {
        if (!OperatingSystem.IsWindows()) return null;
        return LoadWindows();
    }

    [SupportedOSPlatform("windows")]
    private string? LoadWindows()
    {
        // A file over 16 KiB is treated as absent and is not decrypted.
        var plain = ProtectedFile.Read(_path, Entropy, 16 * 1024);
        if (plain is null) return null;
        try
        {
            var key = Encoding.UTF8.GetString(plain);
            // Revalidated after decrypting, so content that fails the key rules reads as no key.
            return IsValidKey(key) ? key : null;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Delete() => ProtectedFile.TryDelete(_path);

    /// <summary>Fixed entropy so blobs protected for other purposes under the same account don't decrypt here.</summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("BelneTor.StreamKey.v1"));
}
