using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.App.Settings;

/// <summary>
/// Réglages persistés en JSON. Fichier placé à côté du magasin de jetons ; fichier absent =
/// <see cref="AppSettings"/> par défaut ; toute erreur de lecture = défauts. Écriture dans un fichier
/// temporaire puis remplacement par <c>File.Move(overwrite: true)</c>.
/// </summary>
internal sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as
    /// camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string _path;

    public JsonSettingsStore(string? path = null)
        => _path = path ?? Path.Combine(Path.GetDirectoryName(TokenStore.DefaultPath)!, "reglages.json");

    /// <inheritdoc />
    public AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null also yields defaults.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <inheritdoc />
    public void Save(AppSettings settings)
    {
        // GetFullPath ensures a bare file name still gives a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Writing to a temporary file first means a failed write never truncates the existing
        // settings file.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
