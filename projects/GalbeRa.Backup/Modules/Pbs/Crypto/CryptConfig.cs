using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GalbeRa.Backup.Modules.Pbs.Crypto;

/// <summary>
/// Client encryption compatible with PBS, which depends only on .NET and
/// BouncyCastle: AES-256-GCM with a 16-byte IV and a 16-byte tag, and chunk
/// digests computed with a key derived from the encryption key (the "id key")
/// so that the name of a chunk reveals nothing of its contents.
/// </summary>
public sealed partial class CryptConfig
{
    /// <summary>Length of the encryption key, in bytes (AES-256).</summary>
    public const int KeySize = 32;

    /// <summary>Length of the IV of an encrypted blob, in bytes.</summary>
    public const int IvSize = 16;

    /// <summary>Length of the authentication tag of GCM, in bytes.</summary>
    public const int TagSize = 16;

    /// <summary>
    /// Salt for deriving the id key. Changing it changes every chunk name and every fingerprint, so
    /// existing chunks and key files would no longer match.
    /// </summary>
    private static readonly byte[] IdKeySalt = "_id_key"u8.ToArray();

    // SHA-256 of the string «Proxmox Backup Encryption Key Fingerprint»
    private static readonly byte[] FingerprintInput =
        SHA256.HashData("Proxmox Backup Encryption Key Fingerprint"u8);

    private readonly byte[] _encryptionKey;
    private readonly byte[] _idKey;

    /// <summary>Encapsulates a key already in hand (open key file, escrow recovery).</summary>
    public CryptConfig(ReadOnlySpan<byte> encryptionKey)
    {
        // BouncyCastle's AES also takes 16- or 24-byte keys, so without this check a short key
        // would quietly run AES-128 or AES-192.
        if (encryptionKey.Length != KeySize)
            throw new ArgumentException($"The encryption key must be {KeySize} bytes.", nameof(encryptionKey));

        // The instance keeps its own copy, so the caller may clear or reuse its buffer.
        _encryptionKey = encryptionKey.ToArray();
        // Ten PBKDF2 iterations and this salt are part of the format. Any change here renames
        // every chunk.
        _idKey = Rfc2898DeriveBytes.Pbkdf2(_encryptionKey, IdKeySalt, 10,
            HashAlgorithmName.SHA256, KeySize);
        // This must run after _idKey is set, because ComputeDigest hashes with it.
        Fingerprint = ComputeDigest(FingerprintInput);
    }

    /// <summary>
    /// Fingerprint of the key: the SHA-256 of a well-defined constant with the
    /// id key applied, so it identifies the key without disclosing it.
    /// </summary>
    public byte[] Fingerprint { get; }

    /// <summary>Fingerprint in PBS' text form, <c>aa:bb:cc…</c>, as it shows in <c>--key-info</c>.</summary>
    public string FingerprintText => FormatFingerprint(Fingerprint);

    /// <summary>
    /// Content digest of a chunk: SHA-256 of the data followed by the id key
    /// — the same function whatever the encryption mode. The chunk name under
    /// which PBS stores it, whether encrypted or not, is the hexadecimal form
    /// of this digest.
    /// </summary>
    public byte[] ComputeDigest(ReadOnlySpan<byte> data)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(data);
        // The order is data, then id key. Swapping the two calls changes every digest and chunk
        // name.
        hash.AppendData(_idKey);
        return hash.GetHashAndReset();
    }

    /// <summary>HMAC-SHA256 of the data under the id key.</summary>
    public byte[] ComputeAuthTag(ReadOnlySpan<byte> data)
        => HMACSHA256.HashData(_idKey, data);

    /// <summary>
    /// Encrypts a chunk: returns the fresh IV, the tag and the ciphertext,
    /// which together form the body of an encrypted blob.
    /// </summary>
    public (byte[] Iv, byte[] Tag, byte[] Ciphertext) Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // Each call draws a fresh random IV. An IV must never repeat under the same key in GCM.
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var (tag, ciphertext) = Gcm.Encrypt(_encryptionKey, iv, plaintext);
        return (iv, tag, ciphertext);
    }

    /// <summary>
    /// Decrypts and authenticates a chunk. Throws if the tag does not validate,
    /// whether for a wrong key or for data tampered with afterwards.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> ciphertext)
        => Gcm.Decrypt(_encryptionKey, iv, tag, ciphertext);

    /// <summary>AES-256-GCM with a 128-bit IV, through BouncyCastle.</summary>
    internal static class Gcm
    {
        /// <returns>the 16-byte authentication tag and the ciphertext.</returns>
        public static (byte[] Tag, byte[] Ciphertext) Encrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> plaintext)
        {
            var gcm = Create(encrypt: true, key, iv);
            // The output holds the plaintext plus the 16-byte tag, so a 1000-byte plaintext needs
            // a 1016-byte buffer.
            var buffer = new byte[gcm.GetOutputSize(plaintext.Length)];
            var length = gcm.ProcessBytes(plaintext, buffer);
            length += gcm.DoFinal(buffer.AsSpan(length));
            // DoFinal appends the tag after the ciphertext. In a 1016-byte output, bytes
            // 1000..1016 are the tag and 0..1000 the ciphertext.
            return (buffer[(length - TagSize)..length], buffer[..(length - TagSize)]);
        }

        public static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> ciphertext)
        {
            var gcm = Create(encrypt: false, key, iv);
            // BouncyCastle expects the tag right after the ciphertext, so the two are joined back
            // in that order.
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            var buffer = new byte[gcm.GetOutputSize(input.Length)];
            try
            {
                var length = gcm.ProcessBytes(input, buffer);
                length += gcm.DoFinal(buffer.AsSpan(length));
                // The buffer is returned only once DoFinal has validated the tag. On failure the
                // partial output is dropped.
                return buffer[..length];
            }
            catch (InvalidCipherTextException exc)
            {
                throw new CryptographicException("Decryption failed: wrong key or tampered data.", exc);
            }
        }

        private static GcmBlockCipher Create(bool encrypt, byte[] key, ReadOnlySpan<byte> iv)
        {
            var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
            // 128 is the tag length in bits, which is TagSize × 8.
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, iv.ToArray()));
            return gcm;
        }
    }
}
