using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Repository boundary. This contract deliberately hides the storage
/// details from job handlers, UI code, and engines.
/// </summary>
public interface IBackupRepository
{
    /// <summary>
    /// Engines never call this or use the returned writer; they write through IArchiveWriter.
    /// Cancelling may still leave part of a run already stored.
    /// </summary>
    Task<IBackupWriter> BeginBackupAsync(
        BackupTarget target,
        SnapshotReference snapshot,
        JobOptions options,
        CancellationToken cancellationToken);
    /// <param name="keys">
    /// The job's encryption keys, one per <c>kid</c> referenced by the
    /// snapshot's pack metadata. Plaintext jobs pass
    /// <see cref="JobKeys.None"/>.
    /// </param>
    Task<IBackupReader> OpenSnapshotAsync(
        BackupTarget target,
        SnapshotReference snapshot,
        JobKeys keys,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns bare references; call ListSnapshotDetailsAsync when protection or verification
    /// status is needed.
    /// </summary>
    Task<IReadOnlyList<SnapshotReference>> ListSnapshotsAsync(
        BackupTarget target,
        string backupType,
        string backupId,
        CancellationToken cancellationToken);
    /// <summary>
    /// IsProtected and VerificationFailed are independent, so one entry can carry both flags.
    /// </summary>
    Task<IReadOnlyList<ListedSnapshot>> ListSnapshotDetailsAsync(
        BackupTarget target,
        string backupType,
        string backupId,
        CancellationToken cancellationToken);
    Task ForgetAsync(
        BackupTarget target,
        SnapshotReference snapshot,
        CancellationToken cancellationToken);
}
