using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

// =============================================================================
// Owned shapes for the gateway management surface. These mirror PBS's own
// REST responses:
//
//   GET /admin/datastore                → list of datastores
//   GET /admin/datastore/<name>/usage   → disk-usage rollup
//   GET /admin/datastore/<name>/namespace → list of namespaces
//
// Mirror DTOs only — no parse / serialise logic here.
// =============================================================================

/// <summary>
/// PBS-side namespace within a datastore. <c>Ns</c> carries the namespace
/// path as given, including any slash-separated parent components.
/// </summary>
public sealed record GatewayNamespace(
    string Ns,
    IReadOnlyList<string>? Privileges = null,
    bool CanBackup = false,
    bool CanPrune = false,
    bool CanRead = false);

/// <summary>
/// Disk usage rollup for a datastore. PBS reports bytes; we carry verbatim.
/// </summary>
/// <param name="Total">Total filesystem capacity in bytes (PBS's <c>total</c>).</param>
/// <param name="Used">Bytes used in the datastore (PBS's <c>used</c>).</param>
/// <param name="Avail">Bytes available (PBS's <c>avail</c>).</param>
public sealed record GatewayUsage(long Total, long Used, long Avail);

/// <summary>
/// Datastore summary: name + capacity + the namespaces the gateway exposes
/// under it.
/// </summary>
public sealed record GatewayDatastore(
    string Name,
    string? Comment = null,
    GatewayUsage? Usage = null,
    IReadOnlyList<GatewayNamespace>? Namespaces = null);

/// <summary>
/// Owned DTO for one backup group from
/// <c>GET /admin/datastore/&lt;name&gt;/groups</c>. The API emits kebab-case keys
/// (<c>backup-type</c>, <c>backup-id</c>, <c>last-backup</c>,
/// <c>backup-count</c>) alongside the regular fields (<c>owner</c>,
/// <c>comment</c>); the kebab-case members carry the matching
/// <c>JsonPropertyName</c> attribute.
/// </summary>
/// <param name="BackupType">Snapshot type of the group.</param>
/// <param name="BackupId">PBS-side backup id (typically the source client's hostname).</param>
/// <param name="LastBackup">Unix-epoch seconds of the most recent backup in the group, or <c>null</c>.</param>
/// <param name="BackupCount">Number of backups (snapshots) in the group.</param>
/// <param name="Owner">PBS username owning the group.</param>
/// <param name="Comment">Free-form PBS comment, or <c>null</c>.</param>
public sealed record BackupGroup(
    [property: JsonPropertyName("backup-type")] BackupKind BackupType,
    [property: JsonPropertyName("backup-id")] string BackupId,
    [property: JsonPropertyName("last-backup")] long? LastBackup = null,
    [property: JsonPropertyName("backup-count")] int? BackupCount = null,
    string? Owner = null,
    string? Comment = null)
{
    /// <summary>Catch-all bag for unmodelled fields.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
