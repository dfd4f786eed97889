using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// PBS security block of the health snapshot, from alerting's <c>security</c>
/// (live-state.md §3.2 — READ endpoint). Every field is optional and
/// defaults by omission.
/// </summary>
public sealed record SecurityHealth(
    IReadOnlyList<JsonElement>? Expiring = null,
    [property: JsonPropertyName("auth_failures_24h")] JsonElement? AuthFailures24H = null,
    [property: JsonPropertyName("blocked_ips_24h")] IReadOnlyList<string>? BlockedIps24H = null,
    IReadOnlyList<string>? Alerts = null);
