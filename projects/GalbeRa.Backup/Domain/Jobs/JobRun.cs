/*
 * Records one execution of a job: its start and optional end, its state, and the bytes read and
 * uploaded. It also holds the snapshot, who started it (the default is "scheduler") and a message.
 */
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Domain.Jobs;

public sealed class JobRun
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid JobId { get; set; }

    public DateTimeOffset StartedUtc { get; set; }

    public DateTimeOffset? EndedUtc { get; set; }

    public JobRunState State { get; set; }

    public long BytesRead { get; set; }

    public long BytesUploaded { get; set; }

    [EncryptedAtRest]
    public string? Snapshot { get; set; }

    [EncryptedAtRest]
    public string StartedBy { get; set; } = "scheduler";

    [EncryptedAtRest]
    public string? Message { get; set; }
}
