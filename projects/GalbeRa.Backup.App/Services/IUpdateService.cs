/*
 * Reports whether this is an installed build, checks for an UpdateCheck and installs a
 * PublishedVersion, both cancellably.
 */
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Backup.App.Services;

public interface IUpdateService
{
    bool IsInstalledBuild { get; }
    Task<UpdateCheck?> CheckAsync(CancellationToken cancellationToken);
    Task InstallAsync(PublishedVersion version, CancellationToken cancellationToken);
}
