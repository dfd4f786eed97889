using System;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>A lightweight, engine-agnostic projection of a snapshot, small enough to
/// let time thin out very large histories.</summary>
/// <param name="Time">When the snapshot was taken.</param>
/// <param name="IsProtected">Whether the snapshot is locked against any removal.</param>
public sealed record PruneCandidate(DateTimeOffset Time, bool IsProtected = false);
