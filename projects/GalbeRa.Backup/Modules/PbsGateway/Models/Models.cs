/*
 * Immutable records carry snapshot updates, prune simulations, verify requests and their results
 * to and from JSON. Attributes map multi-word properties to hyphenated keys such as backup-id,
 * while the other properties keep the serializer's configured naming.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record SnapshotUpdate(string Ns,
    [property: JsonPropertyName("backup-type")] BackupKind BackupType,
    [property: JsonPropertyName("backup-id")] string BackupId,
    [property: JsonPropertyName("backup-time")] long BackupTime,
    string? Notes = null,
    bool? Protected = null);

/// <summary>
/// BackupType and BackupId are nullable but have no defaults, so callers must still pass them, even
/// as null; each keep count is an optional nullable int.
/// </summary>
public sealed record PruneSimulation(string Ns,
    [property: JsonPropertyName("backup-type")] BackupKind? BackupType,
    [property: JsonPropertyName("backup-id")] string? BackupId,
    [property: JsonPropertyName("keep-last")] int? KeepLast = null,
    [property: JsonPropertyName("keep-hourly")] int? KeepHourly = null,
    [property: JsonPropertyName("keep-daily")] int? KeepDaily = null,
    [property: JsonPropertyName("keep-weekly")] int? KeepWeekly = null,
    [property: JsonPropertyName("keep-monthly")] int? KeepMonthly = null,
    [property: JsonPropertyName("keep-yearly")] int? KeepYearly = null);

/// <summary>
/// Snapshots holds raw JsonElement values that are not parsed into a typed model.
/// </summary>
public sealed record PruneOutcome(bool DryRun, int Keep, int Remove, IReadOnlyList<System.Text.Json.JsonElement>? Snapshots = null);

public sealed record VerifyRequest(string Ns,
    [property: JsonPropertyName("backup-type")] BackupKind? BackupType = null,
    [property: JsonPropertyName("backup-id")] string? BackupId = null,
    [property: JsonPropertyName("backup-time")] long? BackupTime = null,
    bool? Force = null);

/// <summary>
/// Follow is optional and defaults to null when only Upid is given.
/// </summary>
public sealed record StartedTask(string Upid, string? Follow = null);
