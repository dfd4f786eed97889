using System.Threading;
using System.Threading.Tasks;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// A shared writer an engine's <see cref="IBackupSourceProvider"/> appends into
/// during a run — the single streaming interface that lets different engines
/// share one pack-and-upload pipeline instead of each growing its own upload
/// machinery.
/// </summary>
public interface IArchiveWriter : System.IAsyncDisposable
{
    /// <summary>
    /// Appends bytes. Small calls are coalesced into larger encrypted
    /// packs/uploads internally; <paramref name="cancellationToken"/> follows
    /// the same at-most-once contract as
    /// <see cref="IBackupRepository.BeginBackupAsync"/> — a cancelled call may
    /// have already stored part (or all) of <paramref name="data"/>.
    /// </summary>
    Task WriteAsync(System.ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>
    /// Flushes anything still buffered and waits for every in-flight background
    /// upload this run started to finish — the source provider calls this once
    /// at the end of its walk, so a run can never report success while an
    /// upload it started is still running: a failed background upload must
    /// surface as this throwing, not as a later read/repair problem.
    /// </summary>
    Task CloseAsync(CancellationToken cancellationToken);
}
