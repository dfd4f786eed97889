using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// A file inside a snapshot as returned by
/// <c>GET /api2/json/admin/datastore/{store}/snapshot-files</c>, with optional encryption info.
/// </summary>
/// <param name="Filename">File name within the snapshot (e.g. <c>pct.conf.blob</c>, <c>root.pxar.didx</c>).</param>
/// <param name="CryptMode">Encryption mode reported when the snapshot is encrypted, else <see langword="null"/>.</param>
/// <param name="Size">File size in bytes, when reported.</param>
public sealed record SnapshotFile(
    string Filename,
    [property: JsonPropertyName("crypt-mode")] string? CryptMode = null,
    long? Size = null)
{
    /// <summary>Unmapped/unknown JSON fields preserved verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
