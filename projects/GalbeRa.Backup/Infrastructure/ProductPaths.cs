/*
 * Resolves the server's data root once, at construction, and derives the work, database, keys and
 * logs paths from it by appending fixed names, so each of those paths follows whichever root was
 * chosen.
 */
using System;
using System.IO;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Infrastructure;

/// <summary>Emplacement des données locales côté serveur (ProgramData par défaut).</summary>
public sealed class ProductPaths : IProductFolders
{
    public const string DataDirectoryKey = "Backup:DataDirectory";

    public ProductPaths(string? dataDirectory = null)
    {
        // A blank or whitespace value falls back to /var/lib/galbera-backup outside Windows, or to
        // the common application data folder plus GalbeRa/Backup on Windows. Any other value has
        // its environment variables expanded and is then made absolute, so a relative value
        // resolves against the current directory.
        DataDirectory = string.IsNullOrWhiteSpace(dataDirectory)
            ? !OperatingSystem.IsWindows() ? "/var/lib/galbera-backup" : Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "GalbeRa", "Backup")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory));
    }

    public string DataDirectory { get; }

    public string WorkDirectory => Path.Combine(DataDirectory, "work");

    public string DatabaseFile => Path.Combine(DataDirectory, "backup.db");

    public string KeysDirectory => Path.Combine(DataDirectory, "keys");

    public string LogsDirectory => Path.Combine(DataDirectory, "logs");
}
