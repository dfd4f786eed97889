using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalbeRa.Backup.App.Services;

/// <summary>Un certificat de carte à puce du magasin de l'utilisateur.</summary>
public sealed record CardCertificate(string Thumbprint, string Subject, DateTimeOffset NotAfter, byte[] Der)
{
    public override string ToString() => $"{Subject} ({NotAfter:d})";
}

/// <summary>
/// Cartes à puce (PIV) par le magasin CurrentUser\My : les certificats valides dont la clé privée est sur une carte ;
/// la signature SHA-256 (RSA PKCS#1, ECDSA) que le service vérifie, le code PIN demandé par Windows.
/// </summary>
public sealed class StoreCardSigner : ICardSigner
{
    public IReadOnlyList<CardCertificate> List()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var now = DateTime.Now;
        return [.. store.Certificates
            .Where(c => c.HasPrivateKey && c.NotBefore <= now && now <= c.NotAfter && OnCard(c))
            .Select(c => new CardCertificate(c.Thumbprint, c.GetNameInfo(X509NameType.SimpleName, false), c.NotAfter, c.RawData))];
    }

    public Task<byte[]> SignAsync(string thumbprint, byte[] data, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        using var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault()
            ?? throw new InvalidOperationException("The card certificate is no longer present.");
        using var rsa = certificate.GetRSAPrivateKey();
        if (rsa is not null)
        {
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        using var ecdsa = certificate.GetECDsaPrivateKey() ?? throw new CryptographicException("The card key is neither RSA nor ECDSA.");
        return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }, cancellationToken);

    /// <summary>Une clé tenue par le fournisseur des cartes à puce (CNG ou CSP).</summary>
    private static bool OnCard(X509Certificate2 certificate)
    {
        try
        {
            using AsymmetricAlgorithm? key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey();
            var provider = key switch
            {
                RSACng rsa => rsa.Key.Provider?.Provider,
                ECDsaCng ecdsa => ecdsa.Key.Provider?.Provider,
                RSACryptoServiceProvider csp => csp.CspKeyContainerInfo.ProviderName,
                _ => null,
            };
            return provider is not null && (provider.Contains("Smart Card", StringComparison.OrdinalIgnoreCase)
                || (key is RSACryptoServiceProvider c && c.CspKeyContainerInfo.HardwareDevice));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
