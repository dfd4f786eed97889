/*
 * Media and screenshot-order records for System.Text.Json, mapping French JSON keys onto English
 * property names.
 */
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Contracts;

public sealed record MediaInfo
{
    /// <summary>
    /// System.Text.Json rejects a JSON object that lacks id, url or type, because those properties
    /// are required.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>
    /// The JSON key is type, but it is read into ContentType.
    /// </summary>
    [JsonPropertyName("type")]
    public required string ContentType { get; init; }

    /// <summary>
    /// Width, Height, Size and Order are optional and stay 0 when their keys are absent.
    /// </summary>
    [JsonPropertyName("largeur")]
    public int Width { get; init; }

    [JsonPropertyName("hauteur")]
    public int Height { get; init; }

    [JsonPropertyName("taille")]
    public long Size { get; init; }

    [JsonPropertyName("ordre")]
    public int Order { get; init; }
}

public sealed record ScreenshotOrder
{
    [JsonPropertyName("ordre")]
    public IReadOnlyList<string> Ids { get; init; }
}
