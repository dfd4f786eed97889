/*
 * Describes database configuration and reported database state as JSON records whose French wire
 * names map to English members through JsonPropertyName. In DatabaseSettings only Engine is
 * required, so deserializing a body without "moteur" fails.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Moteur et chaîne de connexion de la base.
/// </summary>
public sealed record DatabaseSettings
{
    [JsonPropertyName("moteur")]
    public required string Engine { get; init; }

    [JsonPropertyName("chaineConnexion")]
    public string? ConnectionString { get; init; }
}

/// <summary>
/// État de la base de service web.
/// </summary>
public sealed record DatabaseStatus
{
    [JsonPropertyName("moteur")]
    public string? Engine { get; init; }

    [JsonPropertyName("disponible")]
    public bool Available { get; init; }

    [JsonPropertyName("probleme")]
    public string? Problem { get; init; }

    [JsonPropertyName("origine")]
    public string? Source { get; init; }

    [JsonPropertyName("serveurs")]
    public string? Servers { get; init; }

    /// <summary>
    /// Nullable, so an absent port stays distinct from port 0.
    /// </summary>
    [JsonPropertyName("port")]
    public int? Port { get; init; }

    [JsonPropertyName("base")]
    public string? Database { get; init; }

    [JsonPropertyName("utilisateur")]
    public string? User { get; init; }

    /// <summary>
    /// Like Available, this defaults to false when the key is missing.
    /// </summary>
    [JsonPropertyName("redemarrage")]
    public bool Restarting { get; init; }
}
