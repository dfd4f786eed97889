using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.AppAware;
using GalbeRa.Backup.Modules.BareMetal;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Images;
using GalbeRa.Backup.Modules.Notifications;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pve;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Vpn;
using GalbeRa.Backup.Modules.Vss;

namespace GalbeRa.Backup.Service;

/// <summary>
/// The backup modules the service loads. This is the single place where the set is declared:
/// the runtime builder and the EF Core design-time factory both use it, so the schema applied
/// at startup and the one a new migration is generated against can never disagree.
/// </summary>
public static class BackupModuleSet
{
    /// <summary>
    /// This returns a new array and new module instances on every call. Adding or removing a module
    /// here can change the model both sides build, so it may need a new migration.
    /// </summary>
    public static IBackupModule[] Create() =>
    [
        new PbsModule(),
        new VssModule(),
        new FilesModule(),
        new SchedulingModule(),
        new ImagesModule(),
        new NotificationsModule(),
        new PveModule(),
        new AppAwareModule(),
        new BareMetalModule(),
        new VpnModule()
    ];
}
