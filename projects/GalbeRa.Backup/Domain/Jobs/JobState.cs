/*
 * Declares the snapshot and run-state enums. Each alias equals an existing member, for example
 * Planned equals Queued.
 */
namespace GalbeRa.Backup.Domain.Jobs;

public enum SnapshotMode { Auto, Vss, Direct, VolumeShadow = Vss }

public enum JobRunState
{
    Queued,
    Running,
    Succeeded,
    Warning,
    Failed,
    Cancelled,
    Interrupted,
    Planned = Queued,
    CompletedWithWarnings = Warning,
    SucceededWithWarnings = Warning,
}
