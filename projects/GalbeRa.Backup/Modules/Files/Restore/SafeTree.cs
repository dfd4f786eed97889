using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// The safe route to the restore destination. Every folder on it is opened from the
/// drive root one component at a time beneath the folder already held, so a directory
/// swapped in the middle of the restore cannot lead the output elsewhere. Reparse points,
/// hard links and case-sensitive folders are refused. Everything works by handle; the
/// names are never joined into a path that Windows re-reads. No folder is held with
/// delete sharing, so none of them can be renamed or removed while the restore runs.
/// </summary>
internal sealed class SafeTree : IDisposable
{
    /// <summary>
    /// These access masks, and the share and disposition numbers passed to NativeFiles below, are
    /// handed through unchanged; the rules here only pick which mask applies where.
    /// </summary>
    private const uint DirectoryRead = 0x000000A1;
    private const uint DirectoryCross = 0x000000A0;
    private const uint DirectoryWrite = 0x000E01A1;
    private const uint FileData = 0x40000180;
    private const uint FileWrite = 0x400E0180;
    private const uint Delete = 0x00010000;
    private const int ErrorDirectory = 267;

    private readonly IReadOnlyList<string> _roots;
    /// <summary>
    /// Keys are normalized full paths compared case-insensitively. The dictionary owns each handle
    /// until Release or Dispose closes it.
    /// </summary>
    private readonly Dictionary<string, LockedFolder> _folders;

    public SafeTree(IReadOnlyList<string> roots)
    {
        _roots = roots;
        _folders = new Dictionary<string, LockedFolder>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class RefusedException : Exception
    {
        public RefusedException(string code) : base(code)
        {
        }
    }

    public sealed record LockedFolder(SafeFileHandle Handle, bool Created, bool CanWriteMetadata);

    /// <summary>
    /// Opens a folder and, through recursion, every ancestor from the drive root down, each one
    /// beneath its parent's handle. A path already held returns the same record. A refused or
    /// failed folder is never cached, but the ancestors opened on the way stay held.
    /// </summary>
    public LockedFolder Folder(string path)
    {
        var full = Normalize(path);
        if (_folders.TryGetValue(full, out var cached))
        {
            return cached;
        }

        // Folders at or below any root are restore output and get the write mask and the narrower
        // share value. Folders above the roots are only crossed.
        var inside = _roots.Any(root => FilesRestoreProvider.IsInside(full, root));
        var share = (uint)(inside ? 1 : 3);
        var metadata = inside ? DirectoryWrite : DirectoryCross;
        SafeFileHandle handle;
        var created = false;
        // Stays true only if the full write mask was granted; the DirectoryRead fallbacks below
        // clear it.
        var metadataToRelease = inside;
        int error;
        var parent = Path.GetDirectoryName(full);
        // After Normalize only a drive root has no parent, because UNC paths are refused there.
        if (parent is null)
        {
            handle = NativeFiles.OpenDriveRoot(full, metadata, share, out error);
            // A root folder that denies the write mask is still usable for output at
            // DirectoryRead, with metadata marked as not writable.
            if (handle.IsInvalid && error == 5 && inside)
            {
                handle.Dispose();
                handle = NativeFiles.OpenDriveRoot(full, DirectoryRead, share, out error);
                metadataToRelease = false;
            }
        }
        else
        {
            // This recursion reaches the drive root first, so every level is opened relative to
            // the handle already held for its parent.
            var holder = Folder(parent);
            handle = NativeFiles.OpenChild(holder.Handle, Path.GetFileName(full), metadata, share, 3, true, out error, out created);
            if (handle.IsInvalid && error == 5 && inside)
            {
                handle.Dispose();
                handle = NativeFiles.OpenChild(holder.Handle, Path.GetFileName(full), DirectoryRead, share, 3, true, out error, out created);
                metadataToRelease = false;
            }
        }

        if (handle.IsInvalid)
        {
            handle.Dispose();
            // ErrorDirectory becomes the refusal code; any other error becomes an IOException
            // naming the path.
            Exception failure = error == ErrorDirectory ? new RefusedException("files.restore-failed") : new IOException(full + ": " + Marshal.GetPInvokeErrorMessage(error));
            throw failure;
        }

        try
        {
            // The checks run on the open handle rather than on the name, so the object checked is
            // the one that stays held.
            var identity = NativeFiles.Identify(handle);
            if (identity.IsRedirect || !identity.IsDirectory)
            {
                throw new RefusedException(identity.IsRedirect ? "files.link-in-path" : "files.restore-failed");
            }

            if (NativeFiles.IsCaseSensitive(handle))
            {
                throw new RefusedException("files.case-sensitive-folder");
            }
        }
        catch
        {
            handle.Dispose();
            throw;
        }

        cached = new LockedFolder(handle, created, metadataToRelease);
        _folders[full] = cached;
        return cached;
    }

    /// <summary>
    /// Drops a folder and every folder held below it, so that it can be deleted.
    /// </summary>
    public void Release(string path)
    {
        var full = Normalize(path);
        // The separator keeps siblings apart: releasing C:\a drops C:\a\b but not C:\ab. A drive
        // root such as C:\ already ends in one.
        var prefix = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        // The matching keys are copied first because entries are removed while looping.
        foreach (var cached in _folders.Keys.Where(key => string.Equals(key, full, StringComparison.OrdinalIgnoreCase) || key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _folders[cached].Handle.Dispose();
            _folders.Remove(cached);
        }
    }

    /// <summary>
    /// Creates a file beneath its held folder and returns it open. A name already taken
    /// is skipped (null), overwritten or given a numbered suffix, as the conflict setting says.
    /// </summary>
    public SafeFileHandle? CreateFile(string path, RestoreConflict conflict, out string written)
    {
        var full = Normalize(path);
        var holder = Folder(Path.GetDirectoryName(full)!);
        var name = Path.GetFileName(full);
        // Changes only when a numbered name is used.
        written = full;
        var handle = CreateNew(holder, name);
        if (handle is not null)
        {
            return handle;
        }

        if (conflict == RestoreConflict.Skip)
        {
            return null;
        }

        if (conflict == RestoreConflict.Overwrite)
        {
            return OpenForOverwrite(holder, name, full);
        }

        // report.txt is tried as report (2).txt, then report (3).txt, up to report (9999).txt;
        // past that the file is refused.
        for (var index = 2; index < 10000; index++)
        {
            var suffixed = string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileNameWithoutExtension(name)} ({index}){Path.GetExtension(name)}");
            var retry = CreateNew(holder, suffixed);
            if (retry is not null)
            {
                written = Path.Combine(Path.GetDirectoryName(full)!, suffixed);
                return retry;
            }
        }

        throw new RefusedException("files.restore-failed");
    }

    public bool CreateLink(string path, string target, bool directory)
    {
        var full = Normalize(path);
        var holder = Folder(Path.GetDirectoryName(full)!);
        // Delete access lets a failed link remove its empty placeholder on close. Error 80 or 183
        // means the name is taken, and the call returns false without throwing.
        var kind = NativeFiles.OpenChild(holder.Handle, Path.GetFileName(full), 0x40000000 | Delete, 0, 2, directory, out var error, out _);
        try
        {
            if (kind.IsInvalid)
            {
                if (error is not (80 or 183))
                {
                    throw new IOException(full + ": " + Marshal.GetPInvokeErrorMessage(error));
                }

                return false;
            }

            // A target that is not fully qualified is set as a relative link.
            error = NativeFiles.SetSymbolicLink(kind, target, !Path.IsPathFullyQualified(target));
            if (error != 0)
            {
                var reason = full + ": " + Marshal.GetPInvokeErrorMessage(error);
                // If the placeholder could not be deleted, the message says the path was left
                // empty.
                throw new IOException(NativeFiles.DeleteOnClose(kind) ? reason : reason + " (" + full + " left empty)");
            }

            return true;
        }
        finally
        {
            kind?.Dispose();
        }
    }

    /// <summary>
    /// Closes every held folder.
    /// </summary>
    public void Dispose()
    {
        foreach (var folder in _folders.Values)
        {
            folder.Handle.Dispose();
        }

        _folders.Clear();
    }

    /// <summary>
    /// Gives one key form per folder. C:\data\ becomes C:\data, and C: becomes C:\. UNC paths and
    /// paths that are not fully qualified are refused.
    /// </summary>
    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Path.IsPathFullyQualified(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new RefusedException("files.restore-failed");
        }

        // A bare drive letter is given back as its root.
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        return trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + Path.DirectorySeparatorChar : trimmed;
    }

    /// <summary>
    /// Returns null only when the name is taken (error 80 or 183); other errors throw. After error
    /// 5 the open is retried with the smaller FileData mask.
    /// </summary>
    private static SafeFileHandle? CreateNew(LockedFolder folder, string name)
    {
        var handle = NativeFiles.OpenChild(folder.Handle, name, FileWrite, 1, 2, false, out var error, out _);
        if (handle.IsInvalid && error == 5)
        {
            handle.Dispose();
            handle = NativeFiles.OpenChild(folder.Handle, name, FileData, 1, 2, false, out error, out _);
        }

        if (!handle.IsInvalid)
        {
            return handle;
        }

        handle.Dispose();
        if (error is not (80 or 183))
        {
            throw new IOException(name + ": " + Marshal.GetPInvokeErrorMessage(error));
        }

        return null;
    }

    /// <summary>
    /// The existing file is identified through a probe handle, then reopened for writing. If the
    /// identities differ, the file was swapped between the two opens and is refused.
    /// </summary>
    private static SafeFileHandle OpenForOverwrite(LockedFolder folder, string name, string full)
    {
        FileIdentity before;
        using (var probe = NativeFiles.OpenChild(folder.Handle, name, 0x00000180, 3, 1, false, out var error, out _))
        {
            if (probe.IsInvalid)
            {
                Exception failure = error == ErrorDirectory ? new RefusedException("files.folder-in-the-way") : new IOException(full + ": " + Marshal.GetPInvokeErrorMessage(error));
                throw failure;
            }

            before = Check(NativeFiles.Identify(probe));
            // A read-only file has to lose the flag before it can be overwritten.
            if (before.Attributes.HasFlag(FileAttributes.ReadOnly))
            {
                // The flag is cleared through the probe handle, so the change lands on the file
                // that was identified.
                File.SetAttributes(probe, before.Attributes & ~FileAttributes.ReadOnly);
            }
        }

        var handle = NativeFiles.OpenChild(folder.Handle, name, FileWrite, 1, 1, false, out var openError, out _);
        if (handle.IsInvalid && openError == 5)
        {
            handle.Dispose();
            handle = NativeFiles.OpenChild(folder.Handle, name, FileData, 1, 1, false, out openError, out _);
        }

        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new IOException(full + ": " + Marshal.GetPInvokeErrorMessage(openError));
        }

        try
        {
            var after = Check(NativeFiles.Identify(handle));
            if (!after.SameAs(before))
            {
                throw new RefusedException("files.link-in-path");
            }

            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Refuses reparse points, folders and hard-linked files. Writing through a file with several
    /// links would also change the content seen under its other names.
    /// </summary>
    private static FileIdentity Check(FileIdentity identity)
    {
        if (identity.IsReparsePoint)
        {
            throw new RefusedException("files.link-in-path");
        }

        if (identity.IsDirectory)
        {
            throw new RefusedException("files.folder-in-the-way");
        }

        if (identity.Links != 1)
        {
            throw new RefusedException("files.hard-link");
        }

        return identity;
    }
}
