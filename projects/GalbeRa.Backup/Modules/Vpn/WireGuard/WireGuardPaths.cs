namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Chemins utilisés par le provider WireGuard.
/// </summary>
public sealed record WireGuardPaths(string ActiveDirectory)
{
    /// <summary>Répertoire par défaut des configurations actives (<c>vpn\active</c> sous les données communes de l'application).</summary>
    public static string DefaultActiveDirectory { get; } = Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalbeRa", "Backup"));

    /// <summary>Construit le chemin <c>vpn\active</c> sous le répertoire de données indiqué.</summary>
    public static string Combine(string dataDirectory) => Path.Combine(dataDirectory, "vpn", "active");
}
