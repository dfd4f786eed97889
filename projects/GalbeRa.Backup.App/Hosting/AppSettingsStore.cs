using System.IO;
using System.Text.Json;
using GalbeRa.Backup.App.Theming;

namespace GalbeRa.Backup.App.Hosting;

/// <summary>Les réglages de la console propres à l'utilisateur : thème et langue ("" = celle de Windows).</summary>
public sealed record AppSettings
{
    public ThemePreference Theme { get; init; }

    public string Language { get; init; } = string.Empty;
}

/// <summary>Un fichier JSON par utilisateur ; un fichier absent ou illisible rend les réglages par défaut.</summary>
public sealed class AppSettingsStore(string path)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>%LOCALAPPDATA%\GalbeRa\Backup\settings.json.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbeRa", "Backup", "settings.json");

    public AppSettings Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new() : new();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        File.Move(temporary, path, true);
    }
}
