using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.AppAware.Contracts;

namespace GalbeRa.Backup.Modules.AppAware;

// ─── Contrat d'un agent ─────────────────────────────────────────────────

/// <summary>
/// Agent de sauvegarde d'un produit applicatif.
/// </summary>
internal interface IApplicationAgent
{
    /// Clé stable du type.
    string Kind { get; }

    /// Découvre les installations ou instances présentes.
    Task<IReadOnlyList<ApplicationItemDto>> DiscoverAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sauvegarde la source dans <paramref name="archive"/>.
    /// </summary>
    Task<AgentResult> BackupAsync(
        AppSource source,
        bool full,
        IArchiveWriter archive,
        Action<long> progress,
        CancellationToken cancellationToken);
}
