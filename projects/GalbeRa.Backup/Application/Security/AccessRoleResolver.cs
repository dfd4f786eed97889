using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Le rôle d'un appelant d'après les groupes en vigueur : administrateur si son compte ou un de ses groupes actifs
/// est parmi les administrateurs (le compte du service l'est toujours), opérateur de même, aucun sinon. Un groupe
/// en refus seul ne compte pas.
/// </summary>
public sealed class AccessRoleResolver(AccessRules rules) : IRoleResolver
{
    public AppRole Resolve(CallerIdentity caller)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // The caller's own SID joins the set, so a user account listed directly counts like a
        // group.
        var mine = new HashSet<string>(caller.GroupSids, StringComparer.OrdinalIgnoreCase) { caller.Sid };
        // Administrators are checked first, so a caller in both lists is an administrator.
        if (AccessRules.IsServiceAccount(caller.Sid) || rules.AdministratorGroupSids.Any(mine.Contains))
        {
            return AppRole.Administrator;
        }
        return rules.OperatorGroupSids.Any(mine.Contains) ? AppRole.Operator : AppRole.None;
    }
}
