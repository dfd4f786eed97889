using System.Security.AccessControl;
using System.Security.Principal;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// The temporary working folders of the application backups and restores:
/// each is created with a protection and a trusted owner, can be encrypted
/// with EFS, and is deleted again when it is left behind.
/// </summary>
internal sealed class WorkFolders : IStartupCleanup
{
    private static readonly string[] Prefixes = ["ntds-", "hyperv-"];
    private static readonly TimeSpan Leftover = TimeSpan.FromHours(12);

    private readonly IProductFolders _folders;
    private readonly TimeProvider _time;
    private readonly ILogger<WorkFolders> _logger;
    private readonly DateTimeOffset _started;

    public WorkFolders(IProductFolders folders, TimeProvider time, ILogger<WorkFolders> logger)
    {
        _folders = folders;
        _time = time;
        _logger = logger;
        Encrypt = folder => File.Encrypt(folder);
        _started = _time.GetUtcNow();
    }

    /// <summary>Encrypts a folder with EFS.</summary>
    internal Action<string> Encrypt { get; set; }

    /// <summary>
    /// Deletes, when the agent starts, the folders with a known prefix that an
    /// interrupted backup left; a folder created since this instance started
    /// is left alone.
    /// </summary>
    public Task CleanUpAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var work = new DirectoryInfo(_folders.WorkDirectory);
        if (!work.Exists || work.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return;
        foreach (var old in work.EnumerateDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Prefixes.Any(p => old.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                || old.CreationTimeUtc >= _started.UtcDateTime
                || old.Attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;
            _logger.LogWarning(
                "Working folder {Folder} left by an interrupted backup is deleted", old.FullName);
            Delete(old.FullName);
        }
    }, cancellationToken);

    /// <summary>
    /// Creates a working folder under a trusted work directory, after deleting
    /// the folders there older than twelve hours; optionally encrypted with EFS.
    /// </summary>
    public string Create(string prefix, bool encrypted = false)
    {
        Directory.CreateDirectory(_folders.WorkDirectory);
        var work = new DirectoryInfo(_folders.WorkDirectory);
        if (work.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || !ProtectedPaths.IsTrustedOwner(ProtectedPaths.Owner(work)))
            throw new UnauthorizedAccessException("appaware.work-folder-untrusted");
        PurgeLeftovers(work);
        var path = Path.Combine(work.FullName, $"{prefix}-{Guid.NewGuid():N}");
        new DirectoryInfo(path).Create(ProtectedPaths.ForDirectory(null));
        var created = new DirectoryInfo(path);
        if (created.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || !ProtectedPaths.IsTrustedOwner(ProtectedPaths.Owner(created)))
            throw new UnauthorizedAccessException("appaware.work-folder-untrusted");
        if (encrypted)
            EncryptOrRefuse(path);
        return path;
    }

    private void EncryptOrRefuse(string folder)
    {
        try
        {
            Encrypt(folder);
            if (!new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.Encrypted))
                throw new IOException("The folder is not marked encrypted.");
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.LogError(x,
                "Working folder {Folder} could not be encrypted with EFS; the backup is refused rather than written in clear",
                folder);
            Directory.Delete(folder);
            throw new InvalidOperationException("appaware.work-not-encrypted", x);
        }
    }

    /// <summary>
    /// Deletes a working folder; when access is refused, the folder is taken
    /// back with the ownership and restore privileges first. A failure is
    /// logged rather than thrown.
    /// </summary>
    public void Delete(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                return;
            try
            {
                DeleteTree(new DirectoryInfo(folder));
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                _logger.LogInformation(x,
                    "Working folder {Folder} is taken back before it is deleted", folder);
                NativePrivileges.RunWith(
                    ["SeTakeOwnershipPrivilege", "SeRestorePrivilege"],
                    () =>
                    {
                        TakeBack(new DirectoryInfo(folder));
                        DeleteTree(new DirectoryInfo(folder));
                    }, "appaware.work-folder-delete");
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogWarning(x, "Working folder {Folder} could not be deleted", folder);
        }
    }

    /// <summary>
    /// Deletes a folder and its content, read-only attributes cleared; a
    /// reparse point is removed rather than entered.
    /// </summary>
    internal static void DeleteTree(DirectoryInfo folder)
    {
        // A read-only entry could not be deleted.
        foreach (var entry in folder.EnumerateFileSystemInfos("*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
        }))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
                entry.Attributes &= ~FileAttributes.ReadOnly;
            if (entry is DirectoryInfo child && !child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                DeleteTree(child);
            else
                entry.Delete();
        }
        if (folder.Attributes.HasFlag(FileAttributes.ReadOnly))
            folder.Attributes &= ~FileAttributes.ReadOnly;
        folder.Delete();
    }

    /// <summary>
    /// Applies the protection again to a folder and everything in it, reparse
    /// points skipped; an entry that refuses it is first given to the
    /// Administrators, a well-known security identifier.
    /// </summary>
    internal static void TakeBack(DirectoryInfo folder)
    {
        TakeBack(folder, d => ((DirectoryInfo)d).SetAccessControl(ProtectedPaths.ForDirectory(null)));
        foreach (var entry in folder.EnumerateFileSystemInfos("*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
        }))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;
            if (entry is DirectoryInfo child)
                TakeBack(child);
            else
                TakeBack(entry, f => ((FileInfo)f).SetAccessControl(ProtectedPaths.ForFile(null)));
        }
    }

    private static void TakeBack(FileSystemInfo entry, Action<FileSystemInfo> protect)
    {
        try
        {
            protect(entry);
        }
        catch (UnauthorizedAccessException)
        {
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            if (entry is DirectoryInfo directory)
            {
                var owner = new DirectorySecurity();
                owner.SetOwner(administrators);
                directory.SetAccessControl(owner);
            }
            else
            {
                var owner = new FileSecurity();
                owner.SetOwner(administrators);
                ((FileInfo)entry).SetAccessControl(owner);
            }
            protect(entry);
        }
    }

    private void PurgeLeftovers(DirectoryInfo work)
    {
        foreach (var old in work.EnumerateDirectories())
        {
            if (_time.GetUtcNow() - old.CreationTimeUtc <= Leftover
                || old.Attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;
            _logger.LogWarning(
                "Working folder {Folder} left by an interrupted backup is deleted", old.FullName);
            Delete(old.FullName);
        }
    }
}
