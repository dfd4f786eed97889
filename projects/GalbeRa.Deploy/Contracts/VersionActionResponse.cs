using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Résultat d'une action administrative, y compris l'alignement de l'adresse datée.
/// </summary>
public sealed record VersionActionResponse
{
    /// <summary>Etat final de la ressource exposé au client de déploiement.</summary>
    [JsonPropertyName("version")]
    public required PublishedVersion Version { get; init; }

    /// <summary>
    /// Version officiellement rattachée à l'adresse <c>/&lt;version&gt;</c>, si elle existe.
    /// </summary>
    [JsonPropertyName("adresseFixe")]
    public string? FixedAddressVersion { get; init; }
}
