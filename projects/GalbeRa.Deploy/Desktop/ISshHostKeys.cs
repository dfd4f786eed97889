namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Les clés d'hôte d'un serveur SSH.
/// </summary>
public interface ISshHostKeys
{
    /// <summary>
    /// Port is passed on its own, so non-default SSH ports can be scanned.
    /// </summary>
    Task<HostKeyScan> ScanAsync(string host, int port, CancellationToken cancellation = default);

    /// <summary>L'empreinte d'une ligne d'hôte connue.</summary>
    string FingerprintOf(string line);
}
