using System.IO;

namespace GalbeRa.Backup.App.Services;

/// <summary>Un lecteur, un dossier ou un fichier de ce poste ; la taille d'un lecteur est sa place occupée.</summary>
public sealed record LocalItem(string Path, string Name, string? Label, bool IsFolder, long? Size);

/// <summary>Les lecteurs prêts et le contenu d'un dossier, lus à la demande.</summary>
public sealed class LocalFileSystem : ILocalFileSystem
{
    public IReadOnlyList<LocalItem> Drives() =>
    [
        .. DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
            .Select(d => new LocalItem(d.RootDirectory.FullName, d.Name.TrimEnd('\\'), d.VolumeLabel, true, d.TotalSize - d.TotalFreeSpace)),
    ];

    public IReadOnlyList<LocalItem> Children(string path)
    {
        var folder = new DirectoryInfo(path);
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return
        [
            .. folder.EnumerateDirectories("*", options).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new LocalItem(d.FullName, d.Name, null, true, null)),
            .. folder.EnumerateFiles("*", options).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(f => new LocalItem(f.FullName, f.Name, null, false, f.Length)),
        ];
    }
}
