namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// Statistiques d'un tunnel lues dans l'adaptateur WireGuard.
/// </summary>
/// <param name="ReceivedBytes">Octets reçus.</param>
/// <param name="SentBytes">Octets envoyés.</param>
/// <param name="LatestHandshake">Date de la dernière poignée de main ; <see langword="null"/> si aucune n'a encore eu lieu.</param>
public sealed record AdapterStatistics(
    long ReceivedBytes,
    long SentBytes,
    DateTimeOffset? LatestHandshake);
