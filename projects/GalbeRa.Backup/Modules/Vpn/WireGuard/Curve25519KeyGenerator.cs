using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Derives tunnel keys with no executable: WireGuard private keys are X25519
/// scalars and public keys are the curve point they generate, so both are pure
/// arithmetic. Key creation therefore never starts a process.
/// </summary>
public static class Curve25519KeyGenerator
{
    /// <summary>Creates a cryptographically random pair by clamping random bytes.</summary>
    public static TunnelKeyPair Generate()
    {
        var scalar = new byte[TunnelKey.Length];
        try
        {
            // The random bytes are clamped before they become the key, so the stored private key
            // is already a valid scalar.
            RandomNumberGenerator.Fill(scalar);
            Clamp(scalar);

            var privateKey = TunnelKey.FromBytes(scalar);
            try
            {
                return new TunnelKeyPair(privateKey, DerivePublicKey(scalar));
            }
            catch
            {
                // If derivation fails, the private key is zeroed before rethrowing. On success the
                // pair owns it.
                privateKey.Dispose();
                throw;
            }
        }
        finally
        {
            // FromBytes copied the scalar, so zeroing this buffer on every path leaves the
            // returned key intact.
            CryptographicOperations.ZeroMemory(scalar);
        }
    }

    /// <summary>
    /// Derives the public key of a private key. The private key is copied out
    /// once and zeroed, so no second managed copy of it survives the call.
    /// </summary>
    public static TunnelKey DerivePublicKey(TunnelKey privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        var scalar = new byte[TunnelKey.Length];
        try
        {
            privateKey.CopyTo(scalar);
            return DerivePublicKey(scalar);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scalar);
        }
    }

    /// <summary>The RFC 7748 clamping that makes an arbitrary scalar a valid key.</summary>
    public static void Clamp(Span<byte> scalar)
    {
        if (scalar.Length != TunnelKey.Length)
        {
            throw new ArgumentException($"A scalar has exactly {TunnelKey.Length} bytes.", nameof(scalar));
        }

        // Clearing the low three bits makes the scalar a multiple of 8. For example, a first byte
        // of 0xFF becomes 0xF8.
        scalar[0] &= 248;
        // The top bit is cleared and bit 254 is set. For example, a last byte of 0x00 becomes
        // 0x40, and 0xFF becomes 0x7F.
        scalar[31] = (byte)((scalar[31] & 127) | 64);
    }

    /// <summary>
    /// Multiplies the curve base point by a private key. The private key is
    /// copied into its own buffer first, so every clamped intermediate — not
    /// just a scalar already at rest — is zeroed once the point is computed.
    /// </summary>
    private static TunnelKey DerivePublicKey(byte[] privateBytes)
    {
        var scalar = new byte[TunnelKey.Length];
        var point = new byte[TunnelKey.Length];
        try
        {
            // Clamping works on a copy, so the caller's buffer is never modified.
            privateBytes.CopyTo(scalar, 0);
            Clamp(scalar);
            X25519.ScalarMultBase(scalar, 0, point, 0);
            return TunnelKey.FromBytes(point);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scalar);
            // TunnelKey.FromBytes has already copied the point, so both buffers can be cleared.
            CryptographicOperations.ZeroMemory(point);
        }
    }
}
