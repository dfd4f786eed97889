using System.Security.Cryptography;
using System.Text;
using GalbeRa.Backup.Infrastructure.Security;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Encrypts the marked properties (<see cref="Domain.Security.EncryptedAtRestAttribute"/>)
/// written to the SQLite database: a passphrase leaked into the file has to be useless
/// without the host key. AES-256-GCM under a dedicated subkey (<c>ServiceKey.Derive("db")</c>),
/// a fresh nonce per value; the stored form is <c>enc1:</c> + base64(nonce ‖ tag ‖ ciphertext).
/// The column name is bound as associated data, which forbids copying an encrypted value from one
/// column to another. The prefix also makes the transformation idempotent and leaves values
/// written in plain text before its introduction readable, to be re-encrypted on their next write.
/// </summary>
public sealed class ColumnCipher
{
    /// <summary>
    /// Marker of an encrypted value.
    /// </summary>
    public const string Prefix = "enc1:";

    private readonly Lazy<byte[]> _key;

    /// <summary>
    /// The key is derived on first use. Lazy's default thread-safe mode derives it once per
    /// instance.
    /// </summary>
    public ColumnCipher(ServiceKey serviceKey) =>
        _key = new Lazy<byte[]>(() => serviceKey.Derive("db"));

    /// <summary>
    /// True when the value carries the encryption marker.
    /// </summary>
    public static bool IsEncrypted(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    public string Encrypt(string column, string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        // The nonce is 12 bytes and the tag is 16. Decrypt assumes the same sizes when it splits
        // the stored bytes.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];

        using (var gcm = new AesGcm(_key.Value, tag.Length))
        {
            // The column name is the associated data, so decrypting the value under another column
            // name fails the tag check.
            gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(column));
        }

        // For example, "abc" gives 12 + 16 + 3 = 31 bytes, which is 44 base64 characters, or 49
        // with the prefix.
        var raw = new byte[nonce.Length + tag.Length + cipher.Length];
        var destination = raw.AsSpan();
        nonce.CopyTo(destination[..nonce.Length]);
        destination = destination[nonce.Length..];
        tag.CopyTo(destination[..tag.Length]);
        destination = destination[tag.Length..];
        cipher.CopyTo(destination);

        return Prefix + Convert.ToBase64String(raw);
    }

    public string Decrypt(string column, string stored)
    {
        // Unprefixed text is treated as legacy plain text and returned unchanged.
        if (!IsEncrypted(stored))
        {
            return stored;
        }

        var raw = Convert.FromBase64String(stored[Prefix.Length..]);
        var overhead = AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize;
        // An empty plaintext still yields exactly 28 bytes, so only shorter data is rejected.
        if (raw.Length < overhead)
        {
            throw new CryptographicException("db.value-invalid");
        }

        var plain = new byte[raw.Length - overhead];
        using (var gcm = new AesGcm(_key.Value, AesGcm.TagByteSizes.MaxSize))
        {
            // A wrong key, a wrong column or altered bytes makes this throw instead of returning
            // data.
            gcm.Decrypt(
                raw.AsSpan(0, AesGcm.NonceByteSizes.MaxSize),
                raw.AsSpan(AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize),
                raw.AsSpan(AesGcm.NonceByteSizes.MaxSize, AesGcm.TagByteSizes.MaxSize),
                plain,
                Encoding.UTF8.GetBytes(column));
        }

        return Encoding.UTF8.GetString(plain);
    }
}
