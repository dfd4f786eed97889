using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>What a guest restore asks for.</summary>
public sealed record RestoreRequest(
    SnapshotReference Snapshot,
    IReadOnlyList<string> Items,
    string Destination,
    RestoreConflict OnConflict,
    bool RestoreSecurity)
{
    /// <summary>Roots the destination must stay inside.</summary>
    public IReadOnlyList<string> AllowedRoots { get; init; } = [];

    /// <summary>
    /// Whether a chunk may be fetched, given its digest and a flag. Null accepts everything.
    /// </summary>
    public Func<byte[], bool, bool>? CanRead { get; init; }
}

/// <summary>Totals reported after a restore run.</summary>
public sealed record RestoreResult(int RestoredItems, int SkippedItems, IReadOnlyList<string> Warnings);
