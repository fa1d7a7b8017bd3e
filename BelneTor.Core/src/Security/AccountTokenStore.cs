using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Core.Security;

/// <summary>
/// Persists the account session token: 32 bytes, protected per user at rest —
/// the same per-user storage as the device secret.
/// </summary>
public sealed class AccountTokenStore
{
    public const int TokenSize = 32;

    /// <summary>
    /// Built from a purpose string different from DeviceSecretStore's, so the two stores never pass
    /// the same entropy.
    /// </summary>
    private static readonly byte[] Entropy =
        SHA256.HashData(Encoding.UTF8.GetBytes("BelneTor.AccountToken.v1"));

    private readonly string _path;

    public AccountTokenStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneTor", "account.token");
    }

    /// <summary>
    /// This only checks that the file exists. Load can still return null if the file won't decrypt
    /// or has the wrong length.
    /// </summary>
    public bool HasToken => File.Exists(_path);

    /// <summary>Returns the token or null when none is stored or decryption fails.</summary>
    public byte[]? Load()
    {
        var bytes = UserSecretFile.Read(_path, Entropy);
        // Any other length counts as no token. The rejected buffer is zeroed before it is dropped.
        if (bytes is { Length: TokenSize })
            return bytes;
        if (bytes is not null)
            CryptographicOperations.ZeroMemory(bytes);
        return null;
    }

    /// <summary>
    /// Tokens of the wrong length are refused without writing anything.
    /// </summary>
    public bool Save(byte[] token) =>
        token is { Length: TokenSize } && UserSecretFile.Write(_path, token, Entropy);

    public void Delete() => UserSecretFile.Delete(_path);
}
