using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Restauration d'une source déjà reconnue. Un service par type (<see cref="BackupSourceKind.ProductArchive"/>,
/// <see cref="BackupSourceKind.BareMetal"/>) ; le dispatcher choisit sur l'enregistrement.
/// Distinct de <see cref="ISourceProvider"/> : <see cref="ISourceProvider"/> repère et décrit une source existante,
/// <see cref="IRestoreProvider"/> recrée quelque chose qui n'existe plus.
/// </summary>
/// <remarks>
/// Le lecteur peut être confié par l'appelant, vérification comprise ou non, ou être lu depuis le support du processus
/// s'il n'est pas fourni. Un fournisseur ne se soucie pas de savoir qui en est le propriétaire.
/// </remarks>
public interface IRestoreProvider
{
    /// <summary>
    /// The dispatcher chooses the provider by this value, so each source kind has exactly one
    /// registered service.
    /// </summary>
    BackupSourceKind Kind { get; }

    /// <summary>
    /// The reader may come from the caller or from the process medium. The provider treats it the
    /// same way, whoever owns it.
    /// </summary>
    Task<RestoreResult> RestoreAsync(RestoreRequest request, IBackupReader reader,
        IProgress<BackupProgress> progress, CancellationToken cancellationToken);
}
