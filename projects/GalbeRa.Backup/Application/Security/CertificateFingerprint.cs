using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// L'empreinte SHA-256 du certificat d'un serveur (PBS, PVE), épinglée à la place d'une chaîne de confiance : la
/// forme <c>aa:bb:…</c> que ces serveurs affichent.
/// </summary>
public sealed class CertificateFingerprint : IEquatable<CertificateFingerprint>
{
    private readonly byte[] _hash;

    private CertificateFingerprint(byte[] hash) => _hash = hash;

    /// <summary>32 octets en hexadécimal, séparés ou non par <c>:</c>, en majuscules ou minuscules.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out CertificateFingerprint? fingerprint)
    {
        fingerprint = null;
        // Colons are dropped wherever they appear, not only between pairs; 32 bytes always give
        // exactly 64 hex digits, in either case.
        string hex = (text ?? string.Empty).Trim().Replace(":", string.Empty, StringComparison.Ordinal);
        if (hex.Length != 64 || !hex.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        fingerprint = new CertificateFingerprint(Convert.FromHexString(hex));
        return true;
    }

    /// <summary>L'empreinte d'un certificat : SHA-256 de son DER.</summary>
    public static CertificateFingerprint Of(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return new CertificateFingerprint(SHA256.HashData(certificate.RawData));
    }

    /// <summary>
    /// Accepte le certificat dont l'empreinte est celle épinglée, quelle que soit sa chaîne ; sans empreinte épinglée,
    /// seulement une chaîne valide pour le nom.
    /// </summary>
    public static Func<X509Certificate2?, SslPolicyErrors, bool> CreateValidator(CertificateFingerprint? pinned) =>
        (certificate, errors) => pinned is null
            ? errors == SslPolicyErrors.None
            : certificate is not null && pinned.Equals(Of(certificate));

    /// <summary>
    /// The comparison takes the same time whatever the first differing byte, so timing does not
    /// show how much of the pinned hash matched.
    /// </summary>
    public bool Equals(CertificateFingerprint? other) =>
        other is not null && CryptographicOperations.FixedTimeEquals(_hash, other._hash);

    public override bool Equals(object? obj) => Equals(obj as CertificateFingerprint);

    /// <summary>
    /// Only the first 4 bytes feed the hash code. Equal fingerprints always share them, which is
    /// all Equals requires.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(_hash);

    public override string ToString() =>
        string.Join(':', _hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
}
