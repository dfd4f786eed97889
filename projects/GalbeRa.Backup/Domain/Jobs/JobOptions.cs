/*
 * Holds a job's settings as an immutable record: backup, snapshot and encryption modes, the
 * current, previous and retired key ids, retention handling, rate limit, allowed time window and
 * network credentials.
 */
namespace GalbeRa.Backup.Domain.Jobs;

public sealed record JobOptions
{
    public BackupMode Mode { get; init; } = BackupMode.Auto;

    public SnapshotMode Snapshot { get; init; } = SnapshotMode.Auto;

    public EncryptionMode Encryption { get; init; } = EncryptionMode.ClientSide;

    public Guid? EncryptionKeyId { get; init; }

    public IReadOnlyList<Guid> PreviousKeyIds { get; init; } = [];

    public IReadOnlyList<RetiredKey> RetiredKeys { get; init; } = [];

    public bool ServerManagedRetention { get; init; }

    public long? RateLimitBytesPerSecond { get; init; }

    public TimeWindow? AllowedWindow { get; init; }

    public string? NetworkUser { get; init; }

    public Guid? NetworkSecretId { get; init; }

    /// <summary>
    /// Replaces the record's generated equality so the two key lists are compared element by
    /// element, in order, instead of by reference. A null argument gives false.
    /// </summary>
    public bool Equals(JobOptions? other)
        => other is not null
            && Mode == other.Mode
            && Snapshot == other.Snapshot
            && Encryption == other.Encryption
            && EncryptionKeyId == other.EncryptionKeyId
            && PreviousKeyIds.SequenceEqual(other.PreviousKeyIds)
            && RetiredKeys.SequenceEqual(other.RetiredKeys)
            && ServerManagedRetention == other.ServerManagedRetention
            && RateLimitBytesPerSecond == other.RateLimitBytesPerSecond
            && AllowedWindow == other.AllowedWindow
            && NetworkUser == other.NetworkUser
            && NetworkSecretId == other.NetworkSecretId;

    /// <summary>
    /// Hashes a subset of what Equals checks and reduces each list to its count, so options that
    /// Equals treats as equal still get the same hash.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(
            Mode,
            Snapshot,
            Encryption,
            EncryptionKeyId,
            PreviousKeyIds.Count,
            RetiredKeys.Count,
            ServerManagedRetention,
            AllowedWindow);
}
