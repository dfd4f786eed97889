using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Stockage des tâches.
/// </summary>
public interface IJobStore
{
    Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken);

    /// <exception cref="KeyNotFoundException">La tâche n'existe pas.</exception>
    Task<BackupJob> GetAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Crée ou remplace la tâche, selon que son identifiant est déjà connu ou non.</summary>
    Task SaveAsync(BackupJob job, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike ITargetStore.DeleteAsync, no refusal is documented here for a job that is still
    /// referenced.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
