/*
 * Lists drives, and the children of a given path, as LocalItem lists.
 */
namespace GalbeRa.Backup.App.Services;

public interface ILocalFileSystem
{
    IReadOnlyList<LocalItem> Drives();
    IReadOnlyList<LocalItem> Children(string path);
}
