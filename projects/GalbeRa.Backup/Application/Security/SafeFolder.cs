using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Un dossier neuf créé par le service pour un travail (vidage SQL, restauration) : protégé dès sa création (ACL du
/// service plus un lecteur sous Windows, 0700 ailleurs), dont on n'ouvre que des chemins relatifs sans remontée.
/// </summary>
public sealed partial class SafeFolder : IDisposable
{
    private SafeFolder(string fullPath) => FullPath = fullPath;

    public string FullPath { get; }

    /// <summary>Crée <paramref name="name"/> sous <paramref name="parent"/> ; <see cref="IOException"/> s'il existe déjà.</summary>
    public static SafeFolder CreateNew(string parent, string name, SecurityIdentifier reader)
    {
        // Child rejects any name that is not a single entry before anything touches the disk.
        var path = Child(parent, name);
        if (Path.Exists(path))
        {
            throw new IOException($"{path} already exists.");
        }
        if (OperatingSystem.IsWindows())
        {
            // The ACL is given at creation, so the folder is never open to other accounts in
            // between.
            new DirectoryInfo(path).Create(ProtectedPaths.ForDirectory(reader));
        }
        else
        {
            // Mode 0700: only the service's own user can list or enter it.
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return new SafeFolder(path);
    }

    /// <summary>Crée un fichier neuf protégé, lisible de <paramref name="reader"/> ; <see cref="IOException"/> s'il existe.</summary>
    public static FileStream CreateNewFile(string folder, string name, SecurityIdentifier reader)
    {
        var path = Child(folder, name);
        if (OperatingSystem.IsWindows())
        {
            return new FileInfo(path).Create(FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.FullControl,
                FileShare.None, 4096, FileOptions.Asynchronous, ProtectedPaths.ForFile(reader));
        }
        return ProtectedPaths.CreateFile(path, FileMode.CreateNew, FileOptions.Asynchronous);
    }

    /// <summary>Le fichier ouvert sera supprimé à sa fermeture (un résultat partiel ne doit pas rester).</summary>
    public static void DeleteOnClose(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (OperatingSystem.IsWindows())
        {
            var delete = 1;
            // Setting the flag to 1 marks the file for deletion when its last handle closes. The
            // result is not checked.
            SetFileInformationByHandle(handle, 4, ref delete, sizeof(int));
        }
        else if (File.ResolveLinkTarget("/proc/self/fd/" + handle.DangerousGetHandle(), false) is { } target)
        {
            // Outside Windows, the entry the descriptor points to is removed right away. The open
            // handle still reaches the data until it is closed.
            File.Delete(target.FullName);
        }
    }

    public FileStream OpenRead(string[] parts, int bufferSize) =>
        new(Inside(parts), FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);

    public FileStream CreateFile(string[] parts, int bufferSize)
    {
        var path = Inside(parts);
        // Intermediate folders named in parts are created under FullPath; the leaf must not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, FileOptions.Asynchronous);
    }

    public void Delete(string[] parts) => File.Delete(Inside(parts));

    /// <summary>Supprime le dossier et son contenu ; faux si quelque chose est resté.</summary>
    public bool DeleteAll()
    {
        try
        {
            // A folder that is already gone counts as fully deleted.
            if (Directory.Exists(FullPath))
            {
                Directory.Delete(FullPath, recursive: true);
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
    }

    private string Inside(string[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // Each part must be one entry: no "." or "..", and no separator or ':'. That leaves
        // Path.Combine no rooted part that could discard FullPath.
        if (parts.Length == 0 || parts.Any(p => p is null or "" or "." or ".." || p.IndexOfAny(['/', '\\', ':']) >= 0))
        {
            throw new IOException("The path leaves the folder.");
        }
        return Path.Combine([FullPath, .. parts]);
    }

    private static string Child(string parent, string name)
    {
        if (name is "" or "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            throw new IOException("The name is not a single folder entry.");
        }
        // The parent is made absolute, so FullPath does not depend on the current directory.
        return Path.Combine(Path.GetFullPath(parent), name);
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, ref int information, int size);
}
