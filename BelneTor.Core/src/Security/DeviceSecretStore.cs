using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelneTor.Core.Protocol;

namespace BelneTor.Core.Security;

/// <summary>
/// Provides a persistent device secret scoped to the current OS user.
/// Stored under LocalApplicationData — not shared across user accounts.
/// </summary>
public sealed class DeviceSecretStore
{
    private static readonly byte[] Entropy =
        SHA256.HashData(Encoding.UTF8.GetBytes("BelneTor.DeviceSecret.v1"));

    private readonly string _path;

    public DeviceSecretStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneTor", "device.secret");
    }

    /// <summary>
    /// Returns the stored secret, or generates and persists a new 32-byte random secret.
    /// </summary>
    public byte[] GetOrCreate()
    {
        var bytes = UserSecretFile.Read(_path, Entropy);
        // A missing, undecryptable or wrong-length file all lead to a new secret replacing it.
        // Anything tied to the old secret no longer matches.
        if (bytes is { Length: SignalingProtocol.DeviceSecretSize })
            return bytes;

        if (bytes is not null)
            CryptographicOperations.ZeroMemory(bytes);

        var fresh = RandomNumberGenerator.GetBytes(SignalingProtocol.DeviceSecretSize);
        // Throws rather than returning a secret that was not saved, since an unsaved secret would
        // differ on the next start.
        if (!UserSecretFile.Write(_path, fresh, Entropy))
            throw new IOException("Cihaz anahtarı kaydedilemedi");
        return fresh;
    }
}
