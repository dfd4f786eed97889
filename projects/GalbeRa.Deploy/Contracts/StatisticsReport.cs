using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Synthèse des téléchargements et des consultations de mises à jour.
/// </summary>
public sealed record StatisticsReport {
    /// <summary>Premier jour couvert, inclus.</summary>
    [JsonPropertyName("du")]
    public required DateOnly From { get; init; }

    /// <summary>Dernier jour couvert, inclus.</summary>
    [JsonPropertyName("au")]
    public required DateOnly To { get; init; }

    /// <summary>Nom du logiciel retenu, ou null pour l'ensemble des logiciels suivis.</summary>
    [JsonPropertyName("produit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Product { get; init; }

    /// <summary>Nombre de téléchargements d'installeur.</summary>
    [JsonPropertyName("telechargements")]
    public required long Downloads { get; init; }

    /// <summary>Nombre de consultations de mise à jour par les postes déjà installés.</summary>
    [JsonPropertyName("verifications")]
    public required long UpdateChecks { get; init; }

    /// <summary>Indique si la provenance géographique est disponible.</summary>
    [JsonPropertyName("provenanceDisponible")]
    public required bool GeolocationAvailable { get; init; }

    /// <summary>Répartition par jour.</summary>
    [JsonPropertyName("parJour")]
    public IReadOnlyList<DailyCount> Days { get; init; } = [];

    /// <summary>Répartition par région.</summary>
    [JsonPropertyName("parRegion")]
    public IReadOnlyList<RegionCount> Regions { get; init; } = [];

    /// <summary>Répartition par version déjà installée au moment de la consultation.</summary>
    [JsonPropertyName("parVersion")]
    public IReadOnlyList<VersionCount> InstalledVersions { get; init; } = [];

    /// <summary>Répartition par logiciel.</summary>
    [JsonPropertyName("parLogiciel")]
    public IReadOnlyList<ProductCount> Products { get; init; } = [];
}
