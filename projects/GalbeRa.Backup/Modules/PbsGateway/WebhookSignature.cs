using System.Security.Cryptography;
using System.Text;

namespace GalbeRa.Backup.Modules.PbsGateway;

/// <summary>
/// Verifies the HMAC-SHA256 signature PBS attaches to every webhook delivery.
/// Header format: "X-PBS-Signature: sha256=&lt;hex&gt;" where the hex digest is the
/// HMAC of the raw request body using the shared secret as the key.
/// </summary>
public static class WebhookSignature {
    public const string HeaderName = "X-PBS-Signature";
    private const string Prefix = "sha256=";

    /// <summary>
    /// Verifies the HMAC-SHA256 signature of a raw request body against a shared secret.
    /// </summary>
    /// <param name="secret">Shared secret used to compute the HMAC.</param>
    /// <param name="body">Raw request body bytes.</param>
    /// <param name="header">The X-PBS-Signature header value.</param>
    public static bool Verify(string secret, ReadOnlySpan<byte> body, string? header) {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // SHA-256 gives 32 bytes, so 64 hex characters. Checking the length first means a decoded
        // value always has the digest's size. The prefix matches in any case.
        if (header == null || !header.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || header.Length != Prefix.Length + 64) {
            return false;
        }
        byte[] provided;
        try {
            provided = Convert.FromHexString(header.AsSpan(Prefix.Length));
        } catch (FormatException) {
            return false;   // not valid hex — treat as a bad signature, not a server error
        }
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body);
        // Runs in time that does not depend on where the bytes first differ, so response timing
        // does not reveal how much of a guess matched.
        return CryptographicOperations.FixedTimeEquals(expected, provided);
    }

    /// <summary>Compute the header value for an outgoing body — useful in tests.</summary>
    public static string Sign(string secret, ReadOnlySpan<byte> body) {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body);
        // Lowercase hex is emitted, but Verify accepts either case.
        return Prefix + Convert.ToHexStringLower(mac);
    }
}
