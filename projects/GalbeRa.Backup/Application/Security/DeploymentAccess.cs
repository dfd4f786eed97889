using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Au démarrage, ajoute aux groupes en vigueur ceux donnés par le déploiement managé ; rien n'est retiré, et une
/// source vide ne change rien.
/// </summary>
public sealed class DeploymentAccess(IDeploymentAccessSource source, AccessRules rules, ILogger<DeploymentAccess> logger)
{
    public async Task ApplyAsync(CancellationToken cancellationToken)
    {
        var groups = source.Read();
        if (groups.IsEmpty)
        {
            return;
        }

        var added = 0;
        // The delegate edits the current lists in place and returns the same object. Once the SIDs
        // are merged, later starts add nothing and log nothing.
        await rules.UpdateAsync(current =>
        {
            added += Merge(current.AdministratorGroupSids, groups.Administrators);
            added += Merge(current.OperatorGroupSids, groups.Operators);
            return current;
        }, cancellationToken);
        if (added > 0)
        {
            logger.LogWarning("{Count} access groups given at deployment added", added);
        }
    }

    private static int Merge(List<string> list, IEnumerable<string> given)
    {
        var count = 0;
        foreach (var sid in given.Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            // SIDs are compared case-insensitively, so the same SID written in another case is not
            // added twice.
            if (!list.Contains(sid, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(sid);
                count++;
            }
        }
        return count;
    }
}
