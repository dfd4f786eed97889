using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Réponse attendue par le client de déploiement pour l'inventaire des logiciels.
/// Les noms JSON restent en français pour rester compatibles avec l'API publique.
/// </summary>
public sealed record ProductInfo
{
    /// <summary>Identifiant stable du logiciel.</summary>
    [JsonPropertyName("produit")]
    public required string Product { get; init; }

    /// <summary>
    /// This is the display name, distinct from the stable "produit" identifier.
    /// </summary>
    [JsonPropertyName("nom")]
    public required string Name { get; init; }

    /// <summary>
    /// Unlike the catalogue blocks below, this property has no WhenWritingNull condition, so a null
    /// value is written as an explicit JSON null instead of being omitted.
    /// </summary>
    [JsonPropertyName("editeur")]
    public string? Manufacturer { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("siteWeb")]
    public string? Website { get; init; }

    /// <summary>
    /// Like the publisher, description and website, this is written as null when absent.
    /// </summary>
    [JsonPropertyName("icone")]
    public string? IconUrl { get; init; }

    /// <summary>
    /// Being required, this property must appear when the record is deserialized; a payload without
    /// "fiche" is rejected.
    /// </summary>
    [JsonPropertyName("fiche")]
    public required string PageUrl { get; init; }

    /// <summary>
    /// Renaming "telechargement" would break existing deployment clients.
    /// </summary>
    [JsonPropertyName("telechargement")]
    public required string DownloadUrl { get; init; }

    /// <summary>Publication vers laquelle pointe la fiche catalogue.</summary>
    [JsonPropertyName("derniereVersion")]
    public required PublishedVersion Latest { get; init; }

    /// <summary>Nombre de publications pour ce produit.</summary>
    [JsonPropertyName("nombreVersions")]
    public int VersionCount { get; init; }

    /// <summary>Politique de version minimale ; omise lorsqu'elle est absente.</summary>
    [JsonPropertyName("versionMinimale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MinimumVersionPolicy? MinimumVersion { get; init; }

    /// <summary>Versions connues ; omises lorsqu'elles sont absentes.</summary>
    [JsonPropertyName("versions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PublishedVersion>? Versions { get; init; }

    /// <summary>Renseignements catalogue remis lors de la publication ; null si absents.</summary>
    [JsonPropertyName("ficheCatalogue")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CatalogSheet? Sheet { get; init; }
}

/// <summary>
/// Inventaire public des logiciels.
/// </summary>
public sealed record ProductList
{
    /// <summary>Fiches à afficher.</summary>
    [JsonPropertyName("logiciels")]
    public required IReadOnlyList<ProductInfo> Products { get; init; }

    /// <summary>Moment de la publication la plus récente.</summary>
    [JsonPropertyName("dernierePublication")]
    public DateTimeOffset? LastPublished { get; init; }
}
