using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Profil d'un appelant, à appliquer sur la <i>même</i> session.
/// </summary>
public interface IRoleResolver
{
    /// <summary>
    /// Profil le plus élevé détenu, ou <see cref="AppRole.None"/> s'il n'en détient aucun.
    /// </summary>
    AppRole Resolve(CallerIdentity caller);
}
