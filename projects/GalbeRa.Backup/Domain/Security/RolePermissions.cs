/*
 * Decides whether an application role holds a given permission.
 */
namespace GalbeRa.Backup.Domain.Security;

public static class RolePermissions
{
    private static readonly Permission[] OperatorPermissions =
    [
        Permission.ViewStatus,
        Permission.RunBackup,
        Permission.Restore
    ];

    /// <summary>
    /// Permission.None is checked first and passes for every role except AppRole.None. After that,
    /// Administrator passes everything, Operator passes only its three listed permissions, and
    /// every other role passes nothing.
    /// </summary>
    public static bool Allows(AppRole role, Permission permission) => role switch
    {
        _ when permission == Permission.None => role != AppRole.None,
        AppRole.Operator => OperatorPermissions.Contains(permission),
        AppRole.Administrator => true,
        _ => false
    };
}
