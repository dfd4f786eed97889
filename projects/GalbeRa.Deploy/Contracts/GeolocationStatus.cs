using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Statut d'un package de géolocalisation tel que le renvoie le serveur.
/// </summary>
public sealed record GeolocationStatus
{
    /// <summary>Vrai si un package est disponible au téléchargement.</summary>
    [JsonPropertyName("disponible")]
    public bool Available { get; init; }

    /// <summary>Type du package.</summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>Date de construction du package.</summary>
    [JsonPropertyName("construiteLe")]
    public DateTimeOffset? BuiltAt { get; init; }

    /// <summary>Taille du package, en octets.</summary>
    [JsonPropertyName("taille")]
    public long? Size { get; init; }

    /// <summary>Origine du package.</summary>
    [JsonPropertyName("origine")]
    public string? Source { get; init; }

    /// <summary>Vrai si un redémarrage est en cours.</summary>
    [JsonPropertyName("redemarrage")]
    public bool Restarting { get; init; }
}
