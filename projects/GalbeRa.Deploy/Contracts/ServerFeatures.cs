using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Fonctions exposées par un serveur de déploiement.
/// </summary>
public sealed record ServerFeatures
{
    /// <summary>Version d'assemblage du serveur.</summary>
    [JsonPropertyName("versionServeur")]
    public required string ServerVersion { get; init; }

    /// <summary>Fonctions du serveur, exprimées comme identifiants courts.</summary>
    [JsonPropertyName("fonctions")]
    public required IReadOnlyList<string> Features { get; init; }

    /// <summary>Indique si le serveur déclare une fonction donnée.</summary>
    public bool Has(string feature) => Features.Contains(feature, StringComparer.Ordinal);
}
