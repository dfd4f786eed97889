namespace GalbeRa.Backup.Application.Security;

/// <summary>Groupes d'administrateurs et d'opérateurs donnés par un déploiement managé (JSON), par SID.</summary>
public sealed record DeploymentGroups(IReadOnlyList<string> Administrators, IReadOnlyList<string> Operators)
{
    public static DeploymentGroups Empty { get; } = new([], []);

    /// <summary>
    /// Blank entries count here but Merge drops them, so an update can still add nothing.
    /// </summary>
    public bool IsEmpty => Administrators.Count == 0 && Operators.Count == 0;
}
