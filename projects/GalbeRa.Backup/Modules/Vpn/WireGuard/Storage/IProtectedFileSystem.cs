namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;

/// <summary>The security state of one entry found in a directory that must stay under SYSTEM.</summary>
/// <param name="IsReparsePoint">
/// True for a junction, a symbolic link, or any other reparse point; the security of such an
/// entry is not read.
/// </param>
/// <param name="OwnerSid">
/// The textual SID of the owner; null when the entry is not readable or is a reparse point.
/// </param>
public sealed record ProtectedEntry(bool IsDirectory, bool IsReparsePoint, string? OwnerSid,
    bool HasExpectedAcl);

/// <summary>The folders and files of the tunnels, kept out of reach of other accounts.</summary>
public interface IProtectedFileSystem
{
    /// <summary>Creates <paramref name="path"/> if needed and protects it.</summary>
    void EnsureDirectory(string path);

    /// <summary>The names of the files of <paramref name="directory"/> ending with <paramref name="suffix"/>.</summary>
    IReadOnlyList<string> ListFiles(string directory, string suffix);

    /// <summary>Deletes a file; false when there was none.</summary>
    bool Delete(string path);
}
