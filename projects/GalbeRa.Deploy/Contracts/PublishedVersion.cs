/*
 * Describes one published version as it travels in JSON. Each property is bound to a fixed wire
 * name by JsonPropertyName, so renaming a C# property leaves the payload unchanged. Version, File
 * and Url are required members, so object initializers must set them and System.Text.Json rejects
 * a payload that lacks them. The other properties are nullable and stay null when absent.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Being a record, instances compare by value and can be copied with a "with" expression.
/// </summary>
public sealed record PublishedVersion
{
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("publieLe")] public DateTimeOffset? PublishedAt { get; init; }
    [JsonPropertyName("fichier")] public required string File { get; init; }
    [JsonPropertyName("url")] public required string Url { get; init; }
    [JsonPropertyName("taille")] public long? Size { get; init; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    [JsonPropertyName("plateforme")] public string? Platform { get; init; }
    [JsonPropertyName("langue")] public string? Language { get; init; }
    [JsonPropertyName("codeMiseANiveau")] public string? UpgradeCode { get; init; }
    [JsonPropertyName("signataire")] public string? Signer { get; init; }
    [JsonPropertyName("emetteurSignature")] public string? SignerIssuer { get; init; }
    /// <summary>
    /// The nullable bool keeps "not reported" (null) separate from an explicit false.
    /// </summary>
    [JsonPropertyName("horodate")] public bool? Timestamped { get; init; }
    /// <summary>
    /// Nothing here restricts this value to the names in Channels.
    /// </summary>
    [JsonPropertyName("canal")] public string? Channel { get; init; }
    [JsonPropertyName("etat")] public string? State { get; init; }
    [JsonPropertyName("valideeLe")] public DateTimeOffset? ValidatedAt { get; init; }
}
