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
