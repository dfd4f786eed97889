using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// A PBS API token row from the wrapper's
/// <c>GET /pbs-gw/v1/client-tokens</c> contract (live-state.md §6.1).
/// PBS token ids are the literal <c>&lt;user&gt;!&lt;name&gt;</c>;
/// <c>Expire</c> is in epoch seconds.
/// </summary>
/// <param name="AllowedIps">Per-token source-IP allow-list.</param>
public sealed record ClientToken(
    string TokenId,
    bool Enable = true,
    long? Expire = null,
    string? Comment = null,
    IReadOnlyList<JsonElement>? Acl = null,
    IReadOnlyList<string>? AllowedIps = null,
    JsonElement? Vpn = null);
