/*
 * Actions run against a site: testing SSH, updating, installing the server and checking whether
 * the server is current.
 */
using GalbeRa.Deploy.Server;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Ce que l'on fait à un site.
/// </summary>
public interface ISiteOperations
{
    Task<int> TestSshAsync(Site site, CancellationToken cancellation = default);

    /// <summary>
    /// Progress messages go to the log callback, as they do for InstallServerAsync.
    /// </summary>
    Task<bool> UpdateAsync(Site site, Action<string> log, CancellationToken cancellation = default);

    Task<ServerInstallStep> InstallServerAsync(Site site, Action<string> log, CancellationToken cancellation = default);

    Task<bool> IsServerCurrentAsync(Site site, CancellationToken cancellation = default);
}
