/*
 * Statistics records for System.Text.Json, mapping French JSON keys onto English properties:
 * counts per day, per region, per version and per product.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

public sealed record DailyCount
{
    /// <summary>
    /// System.Text.Json reads and writes DateOnly as an ISO date string with no time part.
    /// </summary>
    [JsonPropertyName("date")]
    public DateOnly Date { get; init; }

    [JsonPropertyName("telechargements")]
    public long Downloads { get; init; }

    [JsonPropertyName("verifications")]
    public long UpdateChecks { get; init; }
}

public sealed record RegionCount
{
    /// <summary>
    /// An object missing pays, region or nom fails to deserialize, while a missing nombre leaves
    /// Count at 0.
    /// </summary>
    [JsonPropertyName("pays")]
    public required string Country { get; init; }

    [JsonPropertyName("region")]
    public required string Region { get; init; }

    [JsonPropertyName("nom")]
    public required string Name { get; init; }

    [JsonPropertyName("nombre")]
    public long Count { get; init; }
}

public sealed record VersionCount
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("nombre")]
    public long Count { get; init; }
}

public sealed record ProductCount
{
    [JsonPropertyName("produit")]
    public required string Product { get; init; }

    /// <summary>
    /// These two keys match DailyCount's, so both records carry the same pair of counts under a
    /// different grouping key.
    /// </summary>
    [JsonPropertyName("telechargements")]
    public long Downloads { get; init; }

    [JsonPropertyName("verifications")]
    public long UpdateChecks { get; init; }
}
