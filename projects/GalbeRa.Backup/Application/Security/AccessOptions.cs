namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Groupes autorisés par défaut, section <c>Backup:Access</c> de la configuration. Ils valent tant que les
/// administrateurs n'ont rien changé ; ensuite <see cref="AccessRules"/> garde la liste dans les réglages.
/// </summary>
public sealed class AccessOptions
{
    /// <summary>
    /// This is also the section bound in AddBackupApplication. Changed lists are kept elsewhere,
    /// under AccessRules.Section.
    /// </summary>
    public const string SectionName = "Backup:Access";

    /// <summary>BUILTIN\Administrators par défaut.</summary>
    public List<string> AdministratorGroupSids { get; set; } = ["S-1-5-32-544"];

    /// <summary>BUILTIN\Backup Operators par défaut.</summary>
    public List<string> OperatorGroupSids { get; set; } = ["S-1-5-32-551"];
}
