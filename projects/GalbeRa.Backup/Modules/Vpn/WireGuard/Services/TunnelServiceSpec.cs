namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

/// <summary>
/// Description du service Windows qui porte un tunnel WireGuard (RT-002, RT-003).
///
/// <para>Chaque tunnel est un <b>propre service Windows</b>, qui exécute
/// <c>wireguard.exe /service &lt;fichier.conf&gt;</c>. Le chemin binaire du service est exactement
/// <c>"&lt;wireguard.exe&gt;" /service "&lt;tunnel.conf&gt;"</c>.</para>
/// </summary>
public sealed record TunnelServiceSpec
{
    /// <summary>Commutateur de wireguard.exe qui exécute un tunnel comme service.</summary>
    public const string ServiceSwitch = "/service";

    /// <summary>
    /// Only Create builds instances, so every spec has a validated name and a quoted command line.
    /// </summary>
    private TunnelServiceSpec(string serviceName, string displayName, string binaryPath)
    {
        ServiceName = serviceName;
        DisplayName = displayName;
        BinaryPath = binaryPath;
    }

    /// <summary>Nom du service Windows, <c>GalbeRa.Backup.Tunnel$&lt;nom&gt;</c>.</summary>
    public string ServiceName { get; }

    /// <summary>Nom affichable auprès des administrateurs dans les services Windows.</summary>
    public string DisplayName { get; }

    /// <summary>
    /// Ligne de commande du service dans sa forme citée, que <c>CreateService</c> reçoit telle
    /// quelle : un chemin d'installation avec espaces ne doit jamais être découpé ailleurs.
    /// </summary>
    public string BinaryPath { get; }

    /// <summary>Services Windows dont dépend le service du tunnel.</summary>
    public IReadOnlyList<string> Dependencies { get; } = ["Nsi", "TcpIp"];

    /// <summary>
    /// Spécification du service du tunnel. Les chemins doivent être absolus et sans guillemets :
    /// un guillemet dans un chemin en casserait la citation du chemin binaire.
    /// </summary>
    public static TunnelServiceSpec Create(string tunnelName, string executablePath, string configurationPath)
    {
        // The name is validated before the paths, so an invalid name is reported first.
        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }

        RequireSafePath(executablePath, nameof(executablePath));
        RequireSafePath(configurationPath, nameof(configurationPath));

        var displayName = $"GalbeRa Backup – VPN {tunnelName}";
        // For example, "C:\App Dir\wireguard.exe" /service "C:\Data\t1.conf". The quotes keep the
        // space in "App Dir" from splitting the executable path.
        var binaryPath = $"\"{executablePath}\" {ServiceSwitch} \"{configurationPath}\"";
        // The prefix must match ServiceNameOf and TunnelServiceManager.ListTunnels, or listing
        // would not find or strip these services.
        return new TunnelServiceSpec("GalbeRa.Backup.Tunnel$" + tunnelName, displayName, binaryPath);
    }

    /// <summary>
    /// Nom du service d'un tunnel, validé comme le nom du tunnel (RF R-01) avant d'être composé
    /// avec le préfixe.
    /// </summary>
    public static string ServiceNameOf(string tunnelName)
    {
        if (!TunnelName.IsValid(tunnelName)) throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        return "GalbeRa.Backup.Tunnel$" + tunnelName;
    }

    private static void RequireSafePath(string path, string parameterName)
    {
        // A quote would end the quoted segment early. A relative path would resolve against the
        // service process's current directory instead of the caller's.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Contains('"', StringComparison.Ordinal))
        {
            throw new ArgumentException("A fully qualified path without quotes is required.", parameterName);
        }
    }
}
