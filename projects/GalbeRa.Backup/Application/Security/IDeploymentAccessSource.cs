namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Groupes à accès global, lus depuis un déploiement managé (JSON).
/// </summary>
/// <remarks>
/// Une source indisponible vaut <see cref="DeploymentGroups.Empty"/> plutôt que l'interruption : sans quoi tout
/// déclenchement du filtre échouerait alors qu'une accréditation usuelle aurait fait passer l'appelant. Le souci se
/// voit dans l'observation, non en refusant l'ouverture.
/// </remarks>
public interface IDeploymentAccessSource
{
    /// <summary>
    /// Return DeploymentGroups.Empty instead of throwing when the source is unavailable, and report
    /// the problem through observation.
    /// </summary>
    DeploymentGroups Read();
}
