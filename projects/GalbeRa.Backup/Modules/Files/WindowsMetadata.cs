using System.Security.AccessControl;
using GalbeRa.Backup.Modules.Files.Pxar;

namespace GalbeRa.Backup.Modules.Files;

/// <summary>
/// Ce que la sauvegarde retient d'une entrée : mode POSIX, instant de modification et, sous Windows, le descripteur
/// de sécurité NTFS (forme auto-relative) dans l'attribut étendu <c>user.ntfs.security</c>, que la navigation
/// confronte au jeton de l'appelant et que la restauration peut réappliquer. Hors Windows, les bits de mode du
/// fichier en tiennent lieu.
/// </summary>
public static class WindowsMetadata
{
  /// <summary>Nom de l'attribut étendu qui porte le descripteur de sécurité.</summary>
  public const string SecurityAttribute = "user.ntfs.security";

  /// <summary>
  /// File type bits are combined with the permission bits in the mode word.
  /// </summary>
  private const ulong TypeDirectory = 0x4000;
  private const ulong TypeFile = 0x8000;

  public static PxarMetadata Read(FileSystemInfo entry, bool followReparsePoint)
  {
    ArgumentNullException.ThrowIfNull(entry);
    // When ResolveLinkTarget gives null, the entry itself is described.
    var subject = followReparsePoint && entry.LinkTarget is not null ? entry.ResolveLinkTarget(true) ?? entry : entry;
    var directory = subject is DirectoryInfo || subject.Attributes.HasFlag(FileAttributes.Directory);

    ulong permissions;
    IReadOnlyList<KeyValuePair<string, byte[]>> attributes = [];
    if (OperatingSystem.IsWindows())
    {
      // Lecture seule : les bits d'écriture tombent, comme le fait Samba.
      permissions = directory ? 0x1EDul : 0x1A4ul; // 0755, 0644
      if (subject.Attributes.HasFlag(FileAttributes.ReadOnly))
        permissions &= ~0x92ul;

      // Only the owner, group and access list are read; audit entries are not requested.
      const AccessControlSections sections = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;
      FileSystemSecurity security = subject is DirectoryInfo folder
        ? folder.GetAccessControl(sections)
        : ((FileInfo)subject).GetAccessControl(sections);
      attributes = [new(SecurityAttribute, security.GetSecurityDescriptorBinaryForm())];
    }
    else
      permissions = (ulong)subject.UnixFileMode;

    return new PxarMetadata((directory ? TypeDirectory : TypeFile) | permissions,
      new DateTimeOffset(DateTime.SpecifyKind(subject.LastWriteTimeUtc, DateTimeKind.Utc)), attributes);
  }
}
