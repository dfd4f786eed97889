using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// A PBS datastore's capacity and garbage-collection state, from alerting's
/// <c>datastore_health</c> (live-state.md §4.2 — READ endpoint).
/// Integer fields fall back to 0 when PBS omits them.
/// <para>
/// <c>gc</c> stays raw JSON: its shape is not a contract, so it is not bound
/// to a typed model.
/// </para>
/// </summary>
public sealed record DatastoreHealth(
    string Store,
    long Total = 0,
    long Used = 0,
    long Avail = 0,
    double UsedPct = 0,
    long? EstimatedFullDate = null,
    double? DaysUntilFull = null,
    JsonElement? Gc = null);
