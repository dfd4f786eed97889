/*
 * Checks an MSI before publication and records each finding as either a blocking issue or a
 * warning. Inspect hashes the file with SHA-256 and takes an Authenticode result, then Check
 * compares the file name with the MSI's properties and checks the icon bytes, the signature and
 * the file size. CanPublish stays true while no blocking issue exists, and ToSheet turns a passing
 * inspection into a publication sheet. CompareWithOnline can add more issues afterwards by
 * comparing with the published versions, so CanPublish and ToSheet reflect it only when it is
 * called first.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Msi;
using GalbeRa.Deploy.Signing;

namespace GalbeRa.Deploy.Publishing;

/// <summary>
/// Only issues with Blocking set count against CanPublish; the others are warnings.
/// </summary>
public sealed record InspectionIssue(bool Blocking, string Message);

/// <summary>Inspecte les MSI candidats à la publication.</summary>
[SupportedOSPlatform("windows")]
public sealed class PackageInspection
{
    /// <summary>
    /// Compared with the signer name by exact ordinal equality; a mismatch only warns.
    /// </summary>
    public const string ExpectedSigner = "Fabrikam Logiciels Ltée";
    
    /// <summary>
    /// Filled in discovery order by Check and, later, by CompareWithOnline through Block and Warn.
    /// </summary>
    private readonly List<InspectionIssue> _issues = new();
	private PackageInspection(FileInfo file) => File = file;
    
    public FileInfo File { get; }
    public string? Product { get; private set; }
    public string? Version { get; private set; }
    public MsiPackage? Package { get; private set; }
    public required AuthenticodeSignature Signature { get; init; }
    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the whole file, compared case-insensitively with published
    /// hashes.
    /// </summary>
    public required string Sha256 { get; init; }

    public IReadOnlyList<InspectionIssue> Issues => _issues;

    /// <summary>Vrai lorsqu'aucun problème bloquant n'a été relevé.</summary>
    public bool CanPublish => !_issues.Any(issue => issue.Blocking);

    /// <summary>
    /// Throws only outside Windows or when the file is missing; any other problem becomes an issue,
    /// so a returned inspection may still be unpublishable.
    /// </summary>
    public static PackageInspection Inspect(string path) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Inspection d'un MSI : msi.dll et WinTrust, sous Windows seulement.");
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.Exists) throw new FileNotFoundException("MSI introuvable.", file.FullName);

        string sha256;
        // The hash stream is disposed before the signature is verified and before Check runs.
        using (var stream = file.OpenRead())
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));

        var inspection = new PackageInspection(file) {
            Signature = AuthenticodeSignature.Verify(file.FullName),
            Sha256 = sha256
        };
        inspection.Check();
        return inspection;
    }

    /// <summary>Inspecte un MSI dont la table Property est déjà lue et la signature déjà vérifiée.</summary>
    internal static PackageInspection Inspect(string path, MsiPackage package, AuthenticodeSignature signature) {
        // Has no platform or existence check, so a missing file fails in OpenRead; because Package
        // is preset, Check does not read the MSI again.
        var file = new FileInfo(Path.GetFullPath(path));
        // A using declaration keeps the file open until the method returns, including while Check
        // runs.
        using var stream = file.OpenRead();
        var inspection = new PackageInspection(file) { Signature = signature, Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)), Package = package };
        inspection.Check();
        return inspection;
    }

    private void Check() {
        // When the name does not parse, Product and Version stay null, which skips the version
        // comparison below and makes ToSheet refuse.
        if (PackageName.TryParse(File.Name, out var product, out var version)) {
            Product = product;
            Version = version;
        } else Block("Nom de fichier invalide : " + File.Name
            + " (attendu <Produit>-X.Y.Z.msi ; produit : lettres, chiffres, point, souligné, sans trait d'union).");

        try {
            // InvalidDataException becomes a blocking issue and leaves Package null, which skips
            // every property check; other exceptions propagate to the caller.
            Package ??= MsiPackage.Read(File.FullName);
        } catch (InvalidDataException ex) {
            Block(ex.Message);
        }

        if (Package is not null) {
            if (Package.ProductName is null) Block("ProductName absent du MSI.");
            if (Package.ProductVersion is null) {
                Block("ProductVersion absent du MSI.");
            } else if (Version is not null && Package.ProductVersion != Version) {
                Block($"ProductVersion {Package.ProductVersion} ne correspond pas au nom du fichier ({Version}).");
            }
            if (Package.UpgradeCode is null)
                Block("UpgradeCode absent du MSI : Windows ne pourrait pas remplacer une version par la suivante.");

            if (Package.Manufacturer is null) Warn("Manufacturer absent du MSI (éditeur vide dans le catalogue).");
            if (Package.Comments is null) Warn("ARPCOMMENTS absent : le catalogue n'aura pas de description.");
            if (Package.Icon is null) {
                Warn("Pas d'icône (ARPPRODUCTICON) : le catalogue affichera les initiales.");
            } else if (Package.Icon.Length > 1024 * 1024 || Package.Icon.Length < 6
                || Package.Icon[0] != 0 || Package.Icon[1] != 0 || Package.Icon[2] != 1 || Package.Icon[3] != 0) {
                Block("L'icône ARPPRODUCTICON n'est pas un fichier .ico valide de 1 Mo au plus.");
            }
            // A missing website adds no issue; only a value without an http or https prefix warns.
            if (Package.Website is { } website && !website.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !website.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                Warn("ARPURLINFOABOUT n'est pas une adresse http(s) : " + website + " (ignorée par le catalogue).");
            }
        }

        // An invalid signature blocks on its own; the timestamp and signer are checked only for a
        // valid one.
        if (!Signature.IsValid) {
            Block("Signature " + Signature.Description + ".");
        } else {
            if (!Signature.IsTimestamped)
                Block("Signature non horodatée : elle deviendrait invalide à l'expiration du certificat.");
            if (Signature.SignerName != ExpectedSigner)
                Warn($"Signé par « {Signature.SignerName} » et non par « {ExpectedSigner} ».");
        }

        // 1024L keeps the product in long: 1,073,741,824 bytes.
        if (File.Length > 1024L * 1024 * 1024) Block("MSI de plus de 1 Go : refusé par le site.");
    }

    public PublicationSheet ToSheet() {
        // The exception message lists only the blocking messages, joined by spaces.
        if (!CanPublish || Package is null || Product is null || Version is null)
            throw new InvalidOperationException(File.Name + " ne peut pas être publié : "
                + string.Join(" ", Issues.Where(issue => issue.Blocking).Select(issue => issue.Message)));

        return new PublicationSheet {
            Product = Product,
            Name = Package.ProductName,
            Version = Version,
            Manufacturer = Package.Manufacturer,
            Description = Package.Comments,
            Website = Package.Website,
            Platform = Package.Platform,
            Language = Package.Culture,
            UpgradeCode = Package.UpgradeCode,
            Sha256 = Sha256,
            Signer = Signature.SignerName,
            SignerIssuer = Signature.SignerIssuer,
            Timestamped = Signature.IsTimestamped
        };
    }

    public void CompareWithOnline(ProductInfo? online, bool replace) {
        // Nothing is compared when nothing is online or the file name gave no version.
        if (online?.Versions is null || Version is null) return;

        var published = online.Versions.FirstOrDefault(version => version.Version == Version);
        // The same version with the same hash adds no issue; with another hash, replace downgrades
        // the block to a warning.
        if (published is not null && !string.Equals(published.Sha256, Sha256, StringComparison.OrdinalIgnoreCase)) {
            if (replace) Warn("La version " + Version + " déjà publiée sera remplacée (autre fichier).");
            else Block("La version " + Version + " est déjà publiée avec un autre fichier : publiez un nouveau numéro de version.");
        }

        // Checked only when both UpgradeCodes are known, ignoring case.
        if (Package?.UpgradeCode is { } upgradeCode && online.Latest.UpgradeCode is { } known
            && !string.Equals(upgradeCode, known, StringComparison.OrdinalIgnoreCase)) {
            Block($"UpgradeCode {upgradeCode} différent de celui des versions publiées ({known}).");
        }

        // Only for a version not yet published: for example, 1.4.0 against a latest of 2.0.0
        // compares negative and warns.
        if (published is null && PackageName.CompareVersions(Version, online.Latest.Version) < 0)
            Warn($"Version {Version} inférieure à la plus élevée publiée ({online.Latest.Version}) : l'adresse fixe ne changera pas.");
    }

    private void Block(string message) => _issues.Add(new InspectionIssue(true, message));
    private void Warn(string message) => _issues.Add(new InspectionIssue(false, message));
}
