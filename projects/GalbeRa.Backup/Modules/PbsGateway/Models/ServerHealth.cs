using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// PBS coarse health verdict as defined in live-state.md §9.4.
/// </summary>
public enum ServerHealthState {
    /// <summary>
    /// Default when no verdict is set. It is distinct from Unreachable, which is a verdict.
    /// </summary>
    Unknown = 0,
    Ok,
    Healthy,
    Warning,
    Unreachable,
}

/// <summary>
/// Read snapshot of a PBS node's health, composed from alerting's
/// <c>ct_container_health</c> + <c>datastore_health</c> + <c>security</c>
/// (live-state.md §2, §3.2 and §8.1). The coarse
/// <see cref="Status"/> verdict rides in the body.
/// </summary>
public sealed record ServerHealth(
    ServerHealthState Status,
    long CheckedAt = 0,
    IReadOnlyList<string>? Warnings = null,
    IReadOnlyList<DatastoreHealth>? Datastores = null,
    SecurityHealth? Security = null)
{
    /// <summary>
    /// Top-level fields the plugin does not model — forward-compatibility copy
    /// of the wrapper `…/status` JSON shape.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
