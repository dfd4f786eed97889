/*
 * Applies fixed SDDL security descriptors to tunnel directories and files, and inspects, resets
 * and removes entries whose security may have changed. Whether the process runs as LocalSystem is
 * read once at construction. In that case every descriptor built through Sddl also sets owner and
 * group to SYSTEM, and Reset takes ownership before rewriting the DACL. Directory creation,
 * reading and writing refuse reparse points through EnsureNoReparsePoint, while ListEntries and
 * Reset check only the target's own attributes. Writes go to a temporary file in the target folder
 * that is created with the file ACL and then moved over the target.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;

/// <summary>
/// Keeps directories and files under a protected ACL: SYSTEM has full access, administrators have
/// full access to directories and may only delete files. Inheritance from the parent is cut, and
/// junctions or symbolic links on the way are refused.
/// </summary>
public sealed class WindowsProtectedFileSystem : IProtectedFileSystem
{
    /// <summary>DACL for every protected directory: protected, no inheritance, SYSTEM and Administrators.</summary>
    public const string DirectorySddl = "D:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

    /// <summary>DACL for every protected file: protected, SYSTEM full access, Administrators delete only.</summary>
    public const string FileSddl = "D:PAI(A;;FA;;;SY)(A;;SD;;;BA)";

    /// <summary>Owner and group set when running as SYSTEM, whose default owner SID is BUILTIN\Administrators.</summary>
    public const string SystemOwnerSddl = "O:SYG:SY";

    /// <summary>
    /// Fixed for the life of the instance; it decides whether the owner prefix is added to each
    /// descriptor and whether Reset takes ownership.
    /// </summary>
    private readonly bool _isLocalSystem;

    public WindowsProtectedFileSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A null user SID yields false, so the owner prefix is then left out.
        _isLocalSystem = identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
    }

    public void EnsureDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // Checked before creation so the directory is not created through a junction.
        EnsureNoReparsePoint(fullPath);
        var security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm(Sddl(DirectorySddl));
        var directory = new DirectoryInfo(fullPath);
        if (!directory.Exists)
        {
            // Passing the descriptor at creation means the new directory never exists with an
            // inherited ACL.
            directory.Create(security);
        }
        // Also applied to a directory that already existed, replacing whatever ACL it had.
        directory.SetAccessControl(security);
        // Checked again after creation and ACL change, catching a reparse point anywhere on the
        // path, the directory itself included.
        EnsureNoReparsePoint(fullPath);
    }

    /// <summary>
    /// The wildcard match is narrowed by an explicit case-insensitive suffix test; a missing
    /// directory gives an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<string> ListFiles(string directory, string suffix) =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*" + suffix, SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .ToList()
            : Array.Empty<string>();

    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            return null;
        }
        // Only the path of an existing file is checked; a missing file has already returned null.
        EnsureNoReparsePoint(fullPath);
        try
        {
            return await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            // A file removed between the existence check and the read also yields null.
            return null;
        }
    }

    public async Task WriteAsync(string path, ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The path has no folder.", nameof(path));
        EnsureNoReparsePoint(directory);
        // The temporary file sits in the same folder as the target and gets a random name, so
        // CreateNew does not collide with an existing file.
        var temporaryPath = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(Sddl(FileSddl));
        try
        {
            var information = new FileInfo(temporaryPath);
            // The handle gets write and attribute rights but no right to read data, and the file
            // ACL is set at creation, so the content is never written under a looser ACL.
            var stream = information.Create(
                FileMode.CreateNew,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
                    | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous,
                security);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                // With WriteThrough, the flush completes the write before the move replaces the
                // target.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Overwrite replaces an existing tunnel file of the same name.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name is gone, so this only clears up after a
            // failed write or move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public bool Delete(string path)
    {
        // No reparse check here; a missing file returns false.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            return false;
        }
        File.Delete(fullPath);
        return true;
    }

    public bool IsLocalSystem => _isLocalSystem;

    public ProtectedEntry? Inspect(string path)
    {
        var fullPath = Path.GetFullPath(path);
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(fullPath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        var isDirectory = attributes.HasFlag(FileAttributes.Directory);
        // A reparse point cannot be trusted: its target governs, so its security is not read.
        if (attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return new ProtectedEntry(isDirectory, true, null, false);
        }
        try
        {
            // Only the owner and DACL sections are read.
            var security = isDirectory
                ? (FileSystemSecurity)new DirectoryInfo(fullPath).GetAccessControl(
                    AccessControlSections.Owner | AccessControlSections.Access)
                : new FileInfo(fullPath).GetAccessControl(
                    AccessControlSections.Owner | AccessControlSections.Access);
            var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return new ProtectedEntry(isDirectory, false, owner?.Value,
                HasOnlyTrustedAces(security, isDirectory));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException
            or IOException)
        {
            // An entry whose security cannot be read is reported with no owner and without the
            // expected ACL.
            return new ProtectedEntry(isDirectory, false, null, false);
        }
    }

    public IReadOnlyList<string> ListEntries(string directory)
    {
        var fullPath = Path.GetFullPath(directory);
        // Throws if the directory is itself a reparse point, and also if it does not exist.
        if (File.GetAttributes(fullPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("A protected path contains a junction or a symbolic link.");
        }
        // Skipping no attributes includes hidden and system entries, which the default options
        // leave out. Not ignoring inaccessible entries makes access errors throw.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false
        };
        return Directory.EnumerateFileSystemEntries(fullPath, "*", options).ToList();
    }

    public void Reset(string path, bool isDirectory)
    {
        var fullPath = Path.GetFullPath(path);
        if (File.GetAttributes(fullPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("A protected path contains a junction or a symbolic link.");
        }
        FileSystemInfo entry = isDirectory ? new DirectoryInfo(fullPath) : new FileInfo(fullPath);
        if (_isLocalSystem)
        {
            // Results are ignored; setting the owner below fails on its own if the rights are
            // missing.
            ProcessPrivileges.TryEnable("SeTakeOwnershipPrivilege");
            ProcessPrivileges.TryEnable("SeRestorePrivilege");
            var owner = isDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            owner.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            // The owner is set before the DACL, so an entry whose DACL shuts SYSTEM out can still
            // be rewritten by its new owner.
            SetAccessControl(entry, owner);
        }
        var security = isDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
        security.SetSecurityDescriptorSddlForm(Sddl(isDirectory ? DirectorySddl : FileSddl));
        SetAccessControl(entry, security);
    }

    public void Remove(string path)
    {
        var fullPath = Path.GetFullPath(path);
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(fullPath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return;
        }
        if (attributes.HasFlag(FileAttributes.ReadOnly))
        {
            // The read-only flag is cleared first, since deleting a read-only file fails.
            File.SetAttributes(fullPath, attributes & ~FileAttributes.ReadOnly);
        }
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            // Non-recursive, so a directory that still has entries throws IOException.
            Directory.Delete(fullPath, recursive: false);
        }
        else
        {
            File.Delete(fullPath);
        }
    }

    /// <summary>
    /// Every ancestor below the volume root must be a plain directory. A junction on the way
    /// could redirect the path elsewhere while still looking correct, so it is refused outright.
    /// </summary>
    internal static void EnsureNoReparsePoint(string fullPath)
    {
        // The loop stops at the volume root, which is not checked. For C:\ProgramData\A\Tunnels it
        // checks Tunnels, A and ProgramData, and ancestors that do not exist are skipped.
        var ancestor = new DirectoryInfo(fullPath);
        while (ancestor is not null && ancestor.Parent is not null)
        {
            if (ancestor.Exists && ancestor.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("A protected path contains a junction or a symbolic link.");
            }
            // An entry that is not a directory may still be a link, so its raw attributes are checked too.
            if (!ancestor.Exists && File.Exists(ancestor.FullName)
                && File.GetAttributes(ancestor.FullName).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("A protected path contains a junction or a symbolic link.");
            }
            ancestor = ancestor.Parent;
        }
    }

    /// <summary>
    /// As SYSTEM the descriptor is "O:SYG:SY" followed by the DACL; otherwise only the DACL is set
    /// and the owner is left as it was.
    /// </summary>
    private string Sddl(string dacl) => _isLocalSystem ? SystemOwnerSddl + dacl : dacl;

    private static void SetAccessControl(FileSystemInfo entry, FileSystemSecurity security)
    {
        if (entry is DirectoryInfo directory)
        {
            // The cast throws InvalidCastException if the descriptor type does not match the entry
            // type.
            directory.SetAccessControl((DirectorySecurity)security);
        }
        else if (entry is FileInfo file)
        {
            file.SetAccessControl((FileSecurity)security);
        }
    }

    /// <summary>
    /// True when every ACE is an Allow for SYSTEM or Administrators, and, when required, the ACL
    /// is protected; any other ACE means the entry was tampered with.
    /// </summary>
    private static bool HasOnlyTrustedAces(FileSystemSecurity security, bool requireProtected)
    {
        // Inspect passes isDirectory here, so only directories need a protected ACL.
        if (requireProtected && !security.AreAccessRulesProtected)
        {
            return false;
        }
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Explicit and inherited rules are both checked, so a Deny for SYSTEM also fails; a DACL
        // with no rules passes.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow
                || (!rule.IdentityReference.Equals(system) && !rule.IdentityReference.Equals(administrators)))
            {
                return false;
            }
        }
        return true;
    }
}
