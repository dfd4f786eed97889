using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Textes d'une application dans une langue, pris dans le catalogue du serveur.
/// </summary>
public sealed record CatalogTexts
{
    /// <summary>Nom affichable de l'application.</summary>
    [JsonPropertyName("nom")]
    public string? Name { get; init; }

    /// <summary>Description courte de l'application.</summary>
    [JsonPropertyName("descriptionCourte")]
    public string? ShortDescription { get; init; }

    /// <summary>Description complète de l'application.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

/// <summary>
/// Fiche du catalogue d'une application servie par un serveur de déploiement.
/// </summary>
/// <remarks>
/// Les propriétés <see cref="Icon"/>, <see cref="Screenshots"/> et
/// <see cref="ReleaseNotes"/> ne sont pas écrites quand elles sont nulles.
/// </remarks>
public sealed record CatalogSheet
{
    /// <summary>Identifiant de l'application.</summary>
    [JsonPropertyName("produit")]
    public string? Product { get; init; }

    /// <summary>Textes en français.</summary>
    [JsonPropertyName("fr")]
    public CatalogTexts? French { get; init; }

    /// <summary>Textes en anglais.</summary>
    [JsonPropertyName("en")]
    public CatalogTexts? English { get; init; }

    /// <summary>Site web de l'application.</summary>
    [JsonPropertyName("siteWeb")]
    public string? Website { get; init; }

    /// <summary>Adresse du support ou du contact.</summary>
    [JsonPropertyName("support")]
    public string? Support { get; init; }

    /// <summary>Libellé de la licence.</summary>
    [JsonPropertyName("licence")]
    public string? License { get; init; }

    /// <summary>Adresse de la politique de confidentialité.</summary>
    [JsonPropertyName("confidentialite")]
    public string? Privacy { get; init; }

    /// <summary>Nom de l'éditeur.</summary>
    [JsonPropertyName("editeur")]
    public string? Publisher { get; init; }

    /// <summary>Catégorie de l'application.</summary>
    [JsonPropertyName("categorie")]
    public string? Category { get; init; }

    /// <summary>Vrai quand l'application peut être reprise.</summary>
    [JsonPropertyName("reprendre")]
    public bool Reuse { get; init; } = true;

    /// <summary>Date de dernière modification de la fiche.</summary>
    [JsonPropertyName("modifieeLe")]
    public DateTimeOffset? ChangedAt { get; init; }

    /// <summary>Icône de l'application.</summary>
    [JsonPropertyName("icone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MediaInfo? Icon { get; init; }

    /// <summary>Captures d'écran de l'application.</summary>
    [JsonPropertyName("captures")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<MediaInfo>? Screenshots { get; init; }

    /// <summary>Notes de version.</summary>
    [JsonPropertyName("nouveautes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ReleaseNotes>? ReleaseNotes { get; init; }
}

/// <summary>
/// Notes de version d'une application dans les deux langues.
/// </summary>
public sealed record ReleaseNotes
{
    /// <summary>Version concernée par les notes.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>Notes en français.</summary>
    [JsonPropertyName("fr")]
    public string? French { get; init; }

    /// <summary>Notes en anglais.</summary>
    [JsonPropertyName("en")]
    public string? English { get; init; }

    /// <summary>Date de dernière modification de ces notes.</summary>
    [JsonPropertyName("modifieesLe")]
    public DateTimeOffset? ChangedAt { get; init; }
}
