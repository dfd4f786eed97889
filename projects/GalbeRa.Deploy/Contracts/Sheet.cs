/*
 * Defines the JSON bodies of publication: the submitted sheet, the success response that wraps a
 * PublishedVersion, and the error body. Members marked required make System.Text.Json
 * deserialization fail when their key is absent, while the other members fall back to null or
 * false.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Contrat JSON d'une fiche soumise.
/// </summary>
public sealed record PublicationSheet
{
    [JsonPropertyName("produit")]
    public required string Product { get; init; }

    [JsonPropertyName("nom")]
    public required string Name { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("editeur")]
    public string? Manufacturer { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("siteWeb")]
    public string? Website { get; init; }

    [JsonPropertyName("plateforme")]
    public string? Platform { get; init; }

    [JsonPropertyName("langue")]
    public string? Language { get; init; }

    [JsonPropertyName("codeMiseANiveau")]
    public string? UpgradeCode { get; init; }

    /// <summary>
    /// Required like Product, Name and Version, so a sheet without a hash is rejected when it is
    /// deserialized.
    /// </summary>
    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    [JsonPropertyName("signataire")]
    public string? Signer { get; init; }

    [JsonPropertyName("emetteurSignature")]
    public string? SignerIssuer { get; init; }

    /// <summary>
    /// Defaults to false when "horodate" is missing, so an absent key reads as not timestamped.
    /// </summary>
    [JsonPropertyName("horodate")]
    public bool Timestamped { get; init; }

    [JsonPropertyName("canal")]
    public string? Channel { get; init; }
}

/// <summary>Réponse de l'endpoint de publication.</summary>
public sealed record PublicationResponse
{
    [JsonPropertyName("resultat")]
    public required string Outcome { get; init; }

    [JsonPropertyName("adresseFixeMiseAJour")]
    public bool FixedAddressUpdated { get; init; }

    /// <summary>
    /// Uses the same "version" key name as the sheet, but here the value is a nested object rather
    /// than a string.
    /// </summary>
    [JsonPropertyName("version")]
    public required PublishedVersion Version { get; init; }
}

/// <summary>Réponse en erreur émise par les endpoints d'API.</summary>
public sealed record ApiError
{
    [JsonPropertyName("erreur")]
    public required string Message { get; init; }
}
