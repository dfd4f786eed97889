using System.Text.RegularExpressions;

namespace GalbeRa.Backup.Application;

/// <summary>
/// Les chemins réseau (UNC) des sources et le compte qui les ouvre : <c>\\serveur\partage\…</c>, jamais un chemin de
/// périphérique (<c>\\?\</c>, <c>\\.\</c>).
/// </summary>
public static partial class NetworkPaths
{
    /// <summary><c>\\serveur\partage</c> suivi ou non d'un chemin.</summary>
    public static bool IsNetworkPath(string? path) => path is not null && Unc().IsMatch(path);

    /// <summary>Un compte <c>DOMAINE\utilisateur</c> ou <c>utilisateur@domaine</c>.</summary>
    public static bool IsAccountName(string? account) => account is not null && Account().IsMatch(account);

    /// <summary>L'usage du mot de passe réseau d'une tâche dans le coffre des secrets : lu pour cette tâche seule.</summary>
    public static string SecretPurpose(Guid jobId) => $"job.network-password.{jobId:N}";

    /// <summary>Les serveurs des chemins réseau, sans tenir compte de la casse.</summary>
    public static HashSet<string> Servers(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Null entries and paths that are not UNC are skipped, not rejected.
        return new HashSet<string>(
            paths.Select(p => Unc().Match(p ?? string.Empty)).Where(m => m.Success).Select(m => m.Groups["server"].Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A server name may not start with '.' or '?', which keeps out \\.\ and \\?\ device paths. A
    /// share is required. For example, \\srv\data\x gives server "srv", while \\srv alone does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"^\\\\(?<server>[^\\/?.:*""<>|][^\\/:*?""<>|]*)\\(?<share>[^\\/:*?""<>|]+)(\\.*)?$")]
    private static partial Regex Unc();

    [GeneratedRegex(@"^([^\\/@\s]+\\[^\\/@\s]+|[^\\/@\s]+@[^\\/@\s]+\.[^\\/@\s]+)$")]
    private static partial Regex Account();
}
