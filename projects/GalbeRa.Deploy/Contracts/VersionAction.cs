using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Demande d'action explicite sur une version déjà publiée.
/// </summary>
public sealed record VersionAction
{
    /// <summary>Canal visé par l'action.</summary>
    [JsonPropertyName("canal")]
    public string? Channel { get; init; }

    /// <summary>Motif libre de l'action.</summary>
    [JsonPropertyName("motif")]
    public string? Reason { get; init; }
}
