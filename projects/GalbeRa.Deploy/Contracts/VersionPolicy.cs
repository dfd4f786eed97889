using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Demande administrative posant ou remplaçant le plancher de version d'un canal.
/// </summary>
public sealed record MinimumVersionPolicy
{
    /// <summary>
    /// Version normalisée servant de plancher au canal.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>Motif de la pose du plancher.</summary>
    [JsonPropertyName("motif")]
    public string? Reason { get; init; }

    /// <summary>
    /// Moment administratif de la modification.
    /// </summary>
    [JsonPropertyName("modifieLe")]
    public DateTimeOffset? ChangedAt { get; init; }
}
