namespace GalbeRa.Backup.Domain.Jobs;

public enum SnapshotMode { Auto, Vss, Direct }

public enum JobRunState
{
    Queued,
    Running,
    Succeeded,
    Warning,
    Failed,
    Cancelled,
}
