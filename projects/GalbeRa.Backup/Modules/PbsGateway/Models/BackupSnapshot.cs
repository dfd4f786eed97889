using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Outcome of a PBS server-side snapshot verification job (<c>POST .../verify</c>).
/// </summary>
/// <param name="State">Reported verification state (e.g. <c>ok</c>), when known.</param>
/// <param name="Upid">Task identifier returned by PBS, when a task was started.</param>
public sealed record SnapshotVerification(string? State = null, string? Upid = null);

/// <summary>
/// One snapshot as returned by <c>GET /api2/json/admin/datastore/{store}/snapshots</c>.
/// </summary>
/// <remarks>
/// Common optional fields are bound to named properties; any additional fields the server reports
/// are tolerated via <see cref="Extra"/> so a richer PBS version never breaks this shape.
/// </remarks>
/// <param name="BackupType">Backup type of the snapshot.</param>
/// <param name="BackupId">Guest/source identifier of the snapshot.</param>
/// <param name="BackupTime">Backup time as a Unix epoch in seconds (UTC).</param>
/// <param name="Size">Snapshot size in bytes, when reported (else <see langword="null"/>).</param>
/// <param name="Owner">Auth identifier owning the snapshot, when reported.</param>
/// <param name="Protected">Whether the snapshot is flagged as protected against pruning.</param>
/// <param name="Comment">Optional free-text comment.</param>
/// <param name="Fingerprint">Optional integrity fingerprint reported by the server.</param>
/// <param name="Verification">Optional verification status, when the server reports one.</param>
public sealed record BackupSnapshot(
    [property: JsonPropertyName("backup-type")] BackupKind BackupType,
    [property: JsonPropertyName("backup-id")] string BackupId,
    [property: JsonPropertyName("backup-time")] long BackupTime,
    long? Size = null,
    string? Owner = null,
    bool Protected = false,
    string? Comment = null,
    string? Fingerprint = null,
    SnapshotVerification? Verification = null)
{
    /// <summary>Unmapped/unknown JSON fields preserved verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// A folder/file entry in a snapshot catalog, from
/// <c>GET /api2/json/admin/datastore/{store}/catalog</c>.
/// </summary>
/// <param name="Path">Path-like string for this entry (as sent verbatim by the caller).</param>
/// <param name="Name">Display name (basename).</param>
/// <param name="Type">Entry type reported by the server (e.g. <c>f</c>, <c>d</c>), when reported.</param>
/// <param name="Leaf">Whether this is a leaf (file) entry rather than a directory.</param>
/// <param name="Size">Size in bytes, when reported.</param>
/// <param name="Mtime">Modification time as a Unix epoch in seconds (UTC), when reported.</param>
public sealed record CatalogEntry(
    string Path,
    string Name,
    string? Type = null,
    bool Leaf = false,
    long? Size = null,
    long? Mtime = null);
