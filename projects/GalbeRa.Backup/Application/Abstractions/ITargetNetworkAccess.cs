namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Ouverture d'accès réseau pour une cible. Implémenté côté Windows : jonction de lecteur pour le partage, session nommée pour le WebDAV.
/// Le corps (stockage, vérification, conservation) ne le voit pas.
/// </summary>
public interface ITargetNetworkAccess
{
    /// <summary>
    /// L'accès est libéré à la suppression de l'objet retourné.
    /// </summary>
    Task<IAsyncDisposable> OpenAsync(Guid targetId, string purpose, CancellationToken cancellationToken);
}
