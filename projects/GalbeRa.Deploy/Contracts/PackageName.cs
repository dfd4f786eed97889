using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Règles de dénomination des fichiers de paquets.
/// </summary>
public static partial class PackageName {
    /// <summary>Extension unique et obligatoire des paquets acceptés.</summary>
    public const string Extension = ".msi";

    /// <summary>Longueur maximale d'un nom de logiciel.</summary>
    public const int MaxProductLength = 64;

    /// <summary>Un nom de logiciel ne contient jamais de tiret : le tiret sépare sans ambiguïté nom et version.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProductRegex();

    /// <summary>Version à trois nombres, sans pré-version.</summary>
    [GeneratedRegex(@"^\d{1,5}\.\d{1,5}\.\d{1,6}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    /// <summary>Format strict d'un paquet portant sa version.</summary>
    [GeneratedRegex(@"^(?<product>[A-Za-z0-9][A-Za-z0-9._]{0,63})-(?<version>\d{1,5}\.\d{1,5}\.\d{1,6})\.msi$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FileRegex();

    /// <summary>Indique si un nom de logiciel est acceptable.</summary>
    public static bool IsValidProduct([NotNullWhen(true)] string? product) => product is not null && ProductRegex().IsMatch(product);

    /// <summary>Indique si une version est acceptable.</summary>
    public static bool IsValidVersion([NotNullWhen(true)] string? version) => version is not null && VersionRegex().IsMatch(version);

    /// <summary>Décompose un nom de fichier en nom de logiciel et version.</summary>
    public static bool TryParse(string fileName, [NotNullWhen(true)] out string? product, [NotNullWhen(true)] out string? version) {
        // Case is ignored only for the .msi suffix, since both name groups already accept either
        // case. A product never holds a hyphen, so the first hyphen splits the name:
        // "Outil_2.1-3.4.5.msi" gives "Outil_2.1" and "3.4.5".
        var match = FileRegex().Match(fileName);

        // On failure both outputs are null, matching the NotNullWhen(true) contract.
        product = match.Success ? match.Groups["product"].Value : null;
        // A matched version always has three numbers of at most five, five and six digits, so
        // CompareVersions can parse it.
        version = match.Success ? match.Groups["version"].Value : null;

        // A ".MSI" suffix is accepted but not normalized, and VersionedFile rebuilds the name with
        // lowercase ".msi".
        return match.Success;
    }

    /// <summary>Nom du paquet portant sa version.</summary>
    public static string VersionedFile(string product, string version) => $"{product}-{version}{Extension}";

    /// <summary>Nom du paquet sans version.</summary>
    public static string FixedFile(string product) => product + Extension;

    /// <summary>Nom de l'icône d'une version.</summary>
    public static string IconFile(string product, string version) => $"{product}-{version}.ico";

    /// <summary>Nom de la fiche d'une version.</summary>
    public static string SheetFile(string product, string version) => $"{product}-{version}.json";

    /// <summary>Ordonne deux versions selon leur valeur, jamais selon leur orthographe.</summary>
    public static int CompareVersions(string left, string right) => Version.Parse(left).CompareTo(Version.Parse(right));
}
