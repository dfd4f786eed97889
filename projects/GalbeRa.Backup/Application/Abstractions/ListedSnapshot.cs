using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// A snapshot returned by <see cref="IBackupRepository.ListSnapshotDetailsAsync"/>,
/// augmented with whether the application knows the snapshot is covered by
/// encryption.
/// <see cref="VerificationFailed"/> is true when the manifest-only health
/// check failed for this snapshot — independent of <see cref="IsProtected"/>,
/// so a listing can show both and let whoever renders it decide how to
/// combine them.
/// </summary>
public sealed record ListedSnapshot(SnapshotReference Snapshot, bool IsProtected, bool VerificationFailed = false);
