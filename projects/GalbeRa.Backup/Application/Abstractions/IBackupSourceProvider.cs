using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// A backup engine — one implementation per
/// <see cref="BackupSourceKind"/>. Owns its own dry-run/real-run branching.
/// <para>
/// Every engine talks to storage exclusively through
/// <see cref="BackupSourceContext.Writer"/> (an
/// <see cref="IArchiveWriter"/>) — never <see cref="IBackupWriter"/> directly
/// — so all upload logic stays behind a single path, no matter how many
/// engines are added.
/// </para>
/// </summary>
public interface IBackupSourceProvider
{
    /// <summary>
    /// Which engine this provider implements — callers dispatch on this
    /// (across all registered providers) rather than by positional index.
    /// </summary>
    BackupSourceKind Kind { get; }

    /// <summary>
    /// Runs this engine end to end and returns a summary for the success
    /// notification. Must not swallow per-file errors silently, same contract
    /// as <see cref="IBackupRepository"/> — fail fast, surface it as the
    /// job's own error.
    /// </summary>
    Task<BackupSourceResult> BackupAsync(
        BackupSourceContext context,
        CancellationToken cancellationToken);
}
