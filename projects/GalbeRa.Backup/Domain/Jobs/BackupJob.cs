/*
 * Describes one backup job: what to copy and what to skip, which target and schedule it uses, its
 * retention policy and its options. The source and exclusion lists are marked for encryption at
 * rest.
 */
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Domain.Jobs;

public sealed class BackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public BackupSourceKind SourceKind { get; set; }

    public string BackupId { get; set; } = string.Empty;

    [EncryptedAtRest]
    public List<string> Sources { get; set; } = [];

    [EncryptedAtRest]
    public List<string> Exclusions { get; set; } = [];

    public Guid TargetId { get; set; }

    public string Schedule { get; set; } = string.Empty;

    public RetentionPolicy Retention { get; set; } = RetentionPolicy.KeepAll;

    public JobOptions Options { get; set; } = new();

    public bool IsEnabled { get; set; } = true;
}
