using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Réponse attendue par le client de déploiement pour un produit et un canal donnés.
/// Les noms JSON restent en français pour rester compatibles avec l'API publique.
/// </summary>
public sealed record UpdateCheck
{
    /// <summary>Identifiant stable du logiciel.</summary>
    [JsonPropertyName("produit")]
    public required string Product { get; init; }

    /// <summary>Version normalisée actuellement installée.</summary>
    [JsonPropertyName("versionInstallee")]
    public required string InstalledVersion { get; init; }

    /// <summary>Canal demandé par le client.</summary>
    [JsonPropertyName("canal")]
    public required string Channel { get; init; }

    /// <summary>Indique si une mise à jour est disponible sur le canal.</summary>
    [JsonPropertyName("miseAJourDisponible")]
    public bool Available { get; init; }

    /// <summary>Indique si la mise à jour est obligatoire.</summary>
    [JsonPropertyName("obligatoire")]
    public bool Mandatory { get; init; }

    /// <summary>Version minimale acceptée pour ce canal, si elle est renseignée.</summary>
    [JsonPropertyName("versionMinimale")]
    public string? MinimumVersion { get; init; }

    /// <summary>Motif associé à la réponse, si applicable.</summary>
    [JsonPropertyName("motif")]
    public string? Reason { get; init; }

    /// <summary>Indique que la version installée a été retirée du canal demandé.</summary>
    [JsonPropertyName("versionInstalleeRetiree")]
    public bool InstalledWithdrawn { get; init; }

    /// <summary>Description complète de la version cible, si elle est connue.</summary>
    [JsonPropertyName("version")]
    public PublishedVersion? Version { get; init; }
}
