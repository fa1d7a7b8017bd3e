/*
 * Hashes passwords with Argon2id and checks them later. HashAsync draws a fresh 16-byte salt and
 * stores salt and hash together as base64 "salt:hash". VerifyAsync splits that text, recomputes
 * the hash with the stored salt, and compares the two in fixed time. Both do the hashing through
 * ComputeHashAsync on the thread pool.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace BelneTor.Core.Security;

public static class PasswordHasher
{
    /// <summary>
    /// The parameters are not stored with the hash, so changing any of them makes every previously
    /// stored value fail verification.
    /// </summary>
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int DegreeOfParallelism = 4;
    private const int MemorySize = 65536; // 64 MB
    private const int Iterations = 3;

    public static async Task<string> HashAsync(string password, CancellationToken ct = default)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = await ComputeHashAsync(password, salt, ct).ConfigureAwait(false);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    public static async Task<bool> VerifyAsync(string password, string stored, CancellationToken ct = default)
    {
        // Base64 never contains ':', so a well-formed stored value splits into exactly two parts.
        var parts = stored.Split(':');
        if (parts.Length != 2) return false;

        byte[] salt, expectedHash;
        try
        {
            salt = Convert.FromBase64String(parts[0]);
            expectedHash = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            // A stored value that is not base64 is malformed, like one without exactly one ':'.
            return false;
        }

        var actualHash = await ComputeHashAsync(password, salt, ct).ConfigureAwait(false);
        // FixedTimeEquals returns false when the lengths differ, so a stored hash of another size
        // simply fails.
        return CryptographicOperations.FixedTimeEquals(expectedHash, actualHash);
    }

    private static Task<byte[]> ComputeHashAsync(string password, byte[] salt, CancellationToken ct)
    {
        // Argon2id with this memory and these passes is CPU-heavy, so it runs on the thread pool.
        // The token only cancels the work if it has not started yet.
        return Task.Run(() =>
        {
            var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
            {
                Salt = salt,
                DegreeOfParallelism = DegreeOfParallelism,
                MemorySize = MemorySize,
                Iterations = Iterations,
            };

            using (argon2)
            {
                return argon2.GetBytes(HashSize);
            }
        }, ct);
    }
}
