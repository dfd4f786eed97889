using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Inputs for reading one source during a backup run.</summary>
public sealed record BackupSourceContext(
    BackupJob Job,
    IVolumeSnapshotSet Snapshot,
    IBackupWriter Writer,
    IProgress<BackupProgress> Progress);

/// <summary>Totals declared by a source once it has been streamed.</summary>
public sealed record BackupSourceResult(
    long BytesRead,
    int SkippedItems,
    IReadOnlyList<string> Warnings,
    bool Incomplete = false);

/// <summary>Progress snapshot reported while a backup runs.</summary>
public sealed record BackupProgress(
    long BytesRead,
    long BytesUploaded,
    string CurrentItem);
