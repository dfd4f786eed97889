using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Fichiers et dossiers réservés au service : sous Windows, ACL protégée (SYSTEM et Administrateurs, contrôle
/// total ; un lecteur désigné en lecture seule) ; ailleurs, fichier lisible de son seul propriétaire (0600).
/// </summary>
public static class ProtectedPaths
{
    private const string LocalSystem = "S-1-5-18";
    private const string Administrators = "S-1-5-32-544";

    /// <summary>Crée un fichier neuf déjà protégé : aucun instant où un autre compte pourrait l'ouvrir.</summary>
    public static FileStream CreateFile(string path, FileMode mode = FileMode.CreateNew, FileOptions options = FileOptions.None)
    {
        if (OperatingSystem.IsWindows())
        {
            // The ACL is passed at creation, so the file never exists with inherited permissions.
            // FileShare.None keeps other opens out while this stream lives.
            return new FileInfo(path).Create(mode, FileSystemRights.FullControl, FileShare.None, 4096, options, ForFile(null));
        }
        // UnixCreateMode applies only when the file is created; if the mode opens an existing
        // file, its permissions stay as they are.
        return new FileStream(path, new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            Options = options,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
    }

    /// <summary>ACL d'un dossier du service, héritée par son contenu ; <paramref name="reader"/> y lit.</summary>
    [SupportedOSPlatform("windows")]
    public static DirectorySecurity ForDirectory(SecurityIdentifier? reader)
    {
        var security = new DirectorySecurity();
        // OICI makes files and subfolders inherit the entries. The reader gets FRFX so it can
        // traverse folders; files get FR only.
        security.SetSecurityDescriptorSddlForm(Sddl("OICI", reader, "FRFX"));
        return security;
    }

    /// <summary>ACL d'un fichier du service ; <paramref name="reader"/> le lit.</summary>
    [SupportedOSPlatform("windows")]
    public static FileSecurity ForFile(SecurityIdentifier? reader)
    {
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(Sddl(string.Empty, reader, "FR"));
        return security;
    }

    /// <summary>Le propriétaire d'un fichier ou d'un dossier.</summary>
    [SupportedOSPlatform("windows")]
    public static SecurityIdentifier? Owner(FileSystemInfo entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        FileSystemSecurity security = entry is DirectoryInfo directory ? directory.GetAccessControl(AccessControlSections.Owner) : ((FileInfo)entry).GetAccessControl(AccessControlSections.Owner);
        return security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    }

    /// <summary>SYSTEM, les Administrateurs, ou le compte du service.</summary>
    public static bool IsTrustedOwner(SecurityIdentifier? owner) =>
        owner is not null && (owner.Value is LocalSystem or Administrators || AccessRules.IsServiceAccount(owner.Value));

    /// <summary>
    /// Refuse (<see cref="UnauthorizedAccessException"/>) un chemin dont un dossier, jusqu'à la racine, est un
    /// point d'analyse ou appartient à un compte ni de confiance ni admis par <paramref name="alsoTrusted"/> : un tel
    /// compte pourrait remplacer le dossier sous le service.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void RequireNoTakeoverUpToRoot(DirectoryInfo folder, Func<SecurityIdentifier?, bool> alsoTrusted)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(alsoTrusted);
        // Every level up to the root is checked, because replacing any ancestor redirects the
        // whole path.
        for (var current = folder; current is not null; current = current.Parent)
        {
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new UnauthorizedAccessException($"{current.FullName} is a junction or a symbolic link.");
            }
            var owner = Owner(current);
            // The root has no parent and is exempt from the owner check; it is still checked for
            // reparse points.
            if (current.Parent is not null && !IsTrustedOwner(owner) && !alsoTrusted(owner))
            {
                throw new UnauthorizedAccessException($"{current.FullName} is owned by {owner?.Value ?? "nobody"}.");
            }
        }
    }

    /// <summary>SYSTEM, les Administrateurs et le compte du service (s'il est un autre) : contrôle total.</summary>
    [SupportedOSPlatform("windows")]
    private static string Sddl(string inherit, SecurityIdentifier? reader, string read)
    {
        using var self = WindowsIdentity.GetCurrent();
        // PAI protects the DACL, so nothing is inherited from parent folders and only these
        // entries apply.
        return $"D:PAI(A;{inherit};FA;;;SY)(A;{inherit};FA;;;BA)(A;{inherit};FA;;;{self.User!.Value})"
            + (reader is null ? string.Empty : $"(A;{inherit};{read};;;{reader.Value})");
    }
}
