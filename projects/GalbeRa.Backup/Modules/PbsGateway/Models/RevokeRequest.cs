/*
 * Record holding a single reason string, serialized by System.Text.Json under the lowercase name
 * "reason".
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record RevokeRequest(
    [property: JsonPropertyName("reason")] string Reason);
