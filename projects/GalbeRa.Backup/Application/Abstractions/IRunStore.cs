using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Stockage des exécutions déjà faites et de leur historique.
/// </summary>
public interface IRunStore
{
    /// <summary>Enregistre une exécution.</summary>
    Task SaveAsync(JobRun run, CancellationToken cancellationToken);

    /// <param name="jobId"><see langword="null"/> pour toutes les tâches ; sinon le journal d'une seule.</param>
    /// <param name="limit">Nombre maximal d'entrées, les plus récentes d'abord.</param>
    Task<IReadOnlyList<JobRun>> ListAsync(Guid? jobId, int limit, CancellationToken cancellationToken);

    /// <returns>La dernière exécution de la tâche, ou <see langword="null"/> si elle n'a encore jamais tourné.</returns>
    Task<JobRun?> LastAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>Supprime les exécutions terminées avant <paramref name="cutoffUtc"/>. Retourne le nombre supprimé.</summary>
    Task<int> PurgeAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken);
}
