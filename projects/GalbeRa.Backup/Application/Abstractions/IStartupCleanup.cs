namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Nettoyage éventuel au démarrage du service : restes d'un arrêt brutal, par exemple.
/// </summary>
public interface IStartupCleanup
{
    /// <summary>
    /// Runs when the service starts, for example to clear what an abrupt stop left behind.
    /// </summary>
    Task CleanUpAsync(CancellationToken cancellationToken);
}
