using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.Pbs.Contracts;

namespace GalbeRa.Backup.Modules.Pbs.Crypto;

/// <summary>Non-secret module settings for the master public key.</summary>
public sealed class MasterKeySettings
{
    /// <summary>Base64 of the SubjectPublicKeyInfo DER export.</summary>
    public string? PublicKey { get; set; }

    /// <summary>Colon-separated lowercase SHA-256 of the SPKI DER.</summary>
    public string? Fingerprint { get; set; }

    /// <summary>RSA modulus size in bits.</summary>
    public int KeySize { get; set; }

    /// <summary>Timestamp when the master key was configured.</summary>
    public DateTimeOffset? SetUtc { get; set; }

    /// <summary>Free-form note about who configured the master key.</summary>
    public string? SetBy { get; set; }
}

/// <summary>Validation, fingerprint and presentation rules for the master public key.</summary>
public static class MasterKey
{
    /// <summary>Module settings section name.</summary>
    public const string Section = "master-key";

    /// <summary>Stable name of the stored encrypted master-key envelope.</summary>
    public const string BlobName = "rsa-encrypted.key.blob";

    /// <summary>Minimum accepted RSA modulus size.</summary>
    public const int MinimumKeySize = 3072;

    /// <summary>Maximum accepted RSA modulus size.</summary>
    public const int MaximumKeySize = 16384;

    /// <summary>Parses and verifies a public-only PEM master key.</summary>
    public static (byte[] Der, int KeySize) ParsePublicKey(string pem)
    {
        // The 64 KiB cap bounds the work on the input before anything is parsed.
        if (string.IsNullOrWhiteSpace(pem) || pem.Length > 65536)
            throw new InvalidOperationException("pbs.master-key.invalid");
        // Checked on the raw text, ignoring case, so a private key is refused before any import.
        if (pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("pbs.master-key.private-refused");
        using var rsa = RSA.Create();
        try
        {
            // Import errors of either kind surface as the single invalid code.
            rsa.ImportFromPem(pem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new InvalidOperationException("pbs.master-key.invalid", ex);
        }
        // 3072 to 16384 bits inclusive are accepted.
        if (rsa.KeySize is < MinimumKeySize or > MaximumKeySize)
            throw new InvalidOperationException("pbs.master-key.size");
        // Only the SPKI export is returned, so what gets stored is the public part whatever the
        // PEM held.
        return (rsa.ExportSubjectPublicKeyInfo(), rsa.KeySize);
    }

    /// <summary>Colon-separated lowercase SHA-256 fingerprint of SubjectPublicKeyInfo DER.</summary>
    public static string Fingerprint(byte[] publicKey)
        => string.Join(':', SHA256.HashData(publicKey)
            .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    /// <summary>Maps persisted key material to the read-only API contract.</summary>
    public static MasterKeyDto? ToDto(this MasterKeySettings? settings)
        => settings?.PublicKey is { } b64 &&
           settings.Fingerprint is { } fingerprint &&
           settings.SetUtc is { } setUtc
            ? new MasterKeyDto(fingerprint, settings.KeySize, setUtc,
                settings.SetBy ?? string.Empty, PemEncoding.WriteString("PUBLIC KEY", Convert.FromBase64String(b64)))
            : null;

    /// <summary>Wraps a per-VM key with the configured master RSA public key.</summary>
    public static async Task<byte[]?> WrapAsync(IServiceSettingsStore settings, byte[] key,
                                                DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var config = await settings.ReadAsync<MasterKeySettings>(Section, cancellationToken);
        // With no key configured the result is null, and no master wrap is made.
        if (config?.PublicKey is not { } b64)
            return null;
        using var rsa = RSA.Create();
        // The stored value is the SPKI from ParsePublicKey, so it imports without PEM.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b64), out _);
        return KeyFile.WrapForMasterKey(key, rsa, now);
    }
}
