using System.Security.AccessControl;
using System.Security.Principal;
using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Infrastructure;

/// <summary>
/// Au démarrage : le dossier de données et ses sous-dossiers existent et sont réservés au service (ACL protégée
/// SYSTEM et Administrateurs sous Windows, 0700 ailleurs). Sous Windows, un dossier de <c>work\</c> laissé par un
/// autre compte est repris (propriété et ACL) et son contenu supprimé.
/// </summary>
public static class DataFolderGuard
{
    /// <summary>Sécurise les dossiers et rend les dossiers de travail repris.</summary>
    public static IEnumerable<string> Secure(ProductPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string[] folders = [paths.DataDirectory, paths.WorkDirectory, paths.KeysDirectory, paths.LogsDirectory];
        if (!OperatingSystem.IsWindows())
        {
            foreach (var folder in folders)
            {
                // The mode passed here only applies to folders this call creates; SetUnixFileMode
                // also narrows folders that already existed.
                Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Outside Windows the work folders are not checked, so nothing is ever reported as
            // reclaimed.
            return [];
        }

        foreach (var folder in folders)
        {
            Directory.CreateDirectory(folder);
        }
        new DirectoryInfo(paths.DataDirectory).SetAccessControl(ProtectedPaths.ForDirectory(null));

        var reclaimed = new List<string>();
        foreach (var work in new DirectoryInfo(paths.WorkDirectory).EnumerateDirectories())
        {
            // Reparse points are skipped so the reclaim never follows a link out of work; folders
            // already owned by a trusted owner are left alone.
            if (work.Attributes.HasFlag(FileAttributes.ReparsePoint) || ProtectedPaths.IsTrustedOwner(ProtectedPaths.Owner(work)))
            {
                continue;
            }
            NativePrivileges.RunWith(["SeTakeOwnershipPrivilege", "SeRestorePrivilege"], () =>
            {
                // Ownership is taken first: until then the folder's ACL, set by another account,
                // may not be writable.
                var owner = new DirectorySecurity();
                owner.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                work.SetAccessControl(owner);
                work.SetAccessControl(ProtectedPaths.ForDirectory(null));
                // Each entry gets the protected ACL before the delete, so items the other account
                // locked down can be removed; links are not followed.
                foreach (var entry in work.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                {
                    if (entry is DirectoryInfo directory)
                    {
                        directory.SetAccessControl(ProtectedPaths.ForDirectory(null));
                    }
                    else
                    {
                        ((FileInfo)entry).SetAccessControl(ProtectedPaths.ForFile(null));
                    }
                }
                work.Delete(recursive: true);
            }, "service.work-folder-reclaim");
            // Added only once RunWith has returned after the delete.
            reclaimed.Add(work.FullName);
        }
        return reclaimed;
    }
}
