/*
 * Builds a numeric one-time code of the requested length, each digit drawn independently from a
 * cryptographic random source.
 */
using System.Security.Cryptography;

namespace BelneTor.Core.Security;

public static class OtpGenerator
{
    public static string Generate(int length = 6)
    {
        Span<char> chars = stackalloc char[length];
        for (int i = 0; i < length; i++)
            chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        return new string(chars);
    }
}
