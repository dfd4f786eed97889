/*
 * Picks the newest snapshot taken at or before a given moment, or null when none qualify.
 */
namespace GalbeRa.Backup.Domain.Targets;

public static class SnapshotSelection
{
    public static SnapshotReference? AtOrBefore(
        IEnumerable<SnapshotReference> snapshots,
        DateTimeOffset pointInTime)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        // When two snapshots share the same time, the one that comes first in the input wins,
        // because the sort is stable.
        return snapshots
            .Where(s => s.Time <= pointInTime)
            .OrderByDescending(s => s.Time)
            .FirstOrDefault();
    }
}
