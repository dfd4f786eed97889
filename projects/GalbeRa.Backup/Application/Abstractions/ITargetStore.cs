using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Stockage des cibles.
/// </summary>
public interface ITargetStore
{
    /// <summary>
    /// Lists every target. DeleteAsync refuses a target that a job still references, so remove or
    /// repoint those jobs first.
    /// </summary>
    Task<IReadOnlyList<BackupTarget>> ListAsync(CancellationToken cancellationToken);

    /// <exception cref="KeyNotFoundException">La cible n'existe pas.</exception>
    Task<BackupTarget> GetAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Crée ou remplace la cible, selon que son identifiant est déjà connu ou non.</summary>
    Task SaveAsync(BackupTarget target, CancellationToken cancellationToken);

    /// <exception cref="InvalidOperationException">La cible est encore référencée par une tâche.</exception>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
