using System.Security.Cryptography;

namespace BelneTor.Core.Security;

/// <summary>
/// License-body signature verification: ECDSA P-256, SHA-256, DER-encoded signature
/// (base64 in the HTTP header). X.509 SPKI PEM public key. No secret material lives
/// here: only the public half ships in the client.
/// </summary>
public static class LicenseSignature
{
    /// <summary>The HTTP header carrying the response signature.</summary>
    public const string HeaderName = "X-BelneTor-Signature";

    /// <summary>
    /// Production signing public key — the unencrypted X.509 SubjectPublicKeyInfo PEM.
    /// </summary>
    public const string ProductionPublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEL5zvzKqKYQrEMOd0udetx40jtWiW
        218/vpQs0lxrLL8kz7rjnBICMVN8uBrvSUvRgFSQ88FUGkbX04oscy+Hcg==
        -----END PUBLIC KEY-----
        """;

    // A DER-encoded ECDSA P-256 signature is at most 72 bytes = 96 base64 chars —
    // cap above that so an oversized header is rejected before
    // Convert.FromBase64String, which would otherwise return an arbitrarily large
    // byte[] for an arbitrarily long header.
    private const int MaxSignatureTextLength = 256;

    /// <summary>
    /// Imports an ECDSA P-256 public key from PEM (SubjectPublicKeyInfo).
    /// Throws <see cref="CryptographicException"/> on malformed input — callers
    /// treat that as verification failure.
    /// </summary>
    public static ECDsa LoadPublicKey(string pem)
    {
        // On success the caller owns the returned key and must dispose it.
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(pem);
            // NIST P-256: importing any other curve's SPKI still "succeeds", but
            // verification would be meaningless — make it a hard failure.
            if (ecdsa.KeySize != 256)
                throw new CryptographicException("License signing key must be P-256.");
            return ecdsa;
        }
        catch
        {
            // Disposed here because the caller never receives the object when import fails.
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Verifies a base64 DER signature over <paramref name="body"/> (the exact
    /// response bytes as received — never a re-serialization). Any malformed
    /// encoding returns false rather than throwing, so tampering is a clean
    /// hard-fail signal.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> body, string? signatureBase64, ECDsa publicKey)
    {
        // The cap is checked on the raw text before Trim, so surrounding whitespace counts toward
        // the 256 characters.
        if (string.IsNullOrWhiteSpace(signatureBase64)
            || signatureBase64.Length > MaxSignatureTextLength)
            return false;

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            // Rfc3279DerSequence accepts only DER. A raw 64-byte r‖s signature will not verify.
            return publicKey.VerifyData(
                body,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // Malformed signature content — never throw past the caller for what is
            // just "not a valid signature".
            return false;
        }
    }
}
