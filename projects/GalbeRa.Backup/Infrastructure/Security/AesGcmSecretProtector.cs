using System;
using System.Security.Cryptography;
using System.Text;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// Chiffrement des secrets via AES-GCM avec la clé active du trousseau (protégée DPAPI) ;
/// la version, l'identifiant de clé et l'usage sont liés en donnée associée.
/// </summary>
public sealed class AesGcmSecretProtector : ISecretProtector
{
    private IDataKeyRing keyRing;

    private const string Version = "v1";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public AesGcmSecretProtector(IDataKeyRing keys)
    {
        keyRing = keys;
    }

    public string Protect(string purpose, string plaintext)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        ArgumentNullException.ThrowIfNull(plaintext);

        var key = keyRing.GetActive();
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var nonce = new byte[NonceSize];
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        // Each call needs a fresh random nonce; reusing a nonce under the same key breaks GCM.
        RandomNumberGenerator.Fill(nonce);
        using var aesGcm = new AesGcm(key.Material, TagSize);
        aesGcm.Encrypt(nonce, plain, cipher, tag, AssociatedData(key.Id, purpose));

        CryptographicOperations.ZeroMemory(plain);

        // La version, l'identifiant de clé et le purpose sont liés en donnée associée :
        // un secret ne peut ni changer de format, ni de clé, ni d'usage sans invalider le tag.
        var blob = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, blob, NonceSize + TagSize, cipher.Length);

        return $"{Version}.{key.Id}.{Convert.ToBase64String(blob)}";
    }

    public string Unprotect(string purpose, string protectedValue)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        ArgumentNullException.ThrowIfNull(protectedValue);

        // Format is "v1.<keyId>.<base64>". Base64 has no '.', so a key id containing '.' gives
        // more than three parts and is rejected here.
        var parts = protectedValue.Split('.');
        if (parts.Length != 3 || parts[0] != Version)
        {
            throw new CryptographicException("Unknown secret format.");
        }

        if (!keyRing.TryGet(parts[1], out var key))
        {
            // Clé perdue ou copiée sur une autre machine : le secret est définitivement
            // illisible (problème de liaison attendu).
            throw new CryptographicException($"Data key '{parts[1]}' is not available on this machine.");
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Corrupted secret.", ex);
        }

        // 28 bytes is the minimum: an empty plaintext yields exactly nonce plus tag.
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Corrupted secret.");
        }

        // Blob layout is nonce (12) | tag (16) | ciphertext, matching Protect; a 5-byte plaintext
        // gives a 33-byte blob.
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);
        var cipher = blob.AsSpan(NonceSize + TagSize);
        var plain = new byte[cipher.Length];

        using var aesGcm = new AesGcm(key.Material, TagSize);
        // A different purpose, key id or any altered byte fails tag verification and throws.
        aesGcm.Decrypt(nonce, cipher, tag, plain, AssociatedData(key.Id, purpose));

        try
        {
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Must stay byte-identical between Protect and Unprotect, or every stored secret stops
    /// decrypting.
    /// </summary>
    private static byte[] AssociatedData(string keyId, string purpose) =>
        Encoding.UTF8.GetBytes($"GalbeRa.Backup|{Version}|{keyId}|{purpose}");
}
