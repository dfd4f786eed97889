// STAND-INS for what only Windows has (raw volumes and disks, VSS, the service control manager and WireGuard
// tunnels, SQL Server): file-backed implementations of the project's own interfaces, so that the engines' own
// logic runs end to end on Linux. The service's start calls Add once, only when not on Windows; each stand-in
// replaces the Windows implementation its module registered.
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Stubs.Windows;

public static class WindowsStandIns
{
    /// <summary>The folder that plays the machine's disks, volumes and services (<c>Backup:StandIns:Root</c>).</summary>
    public static IServiceCollection Add(IServiceCollection services, string root)
    {
        ArgumentNullException.ThrowIfNull(services);
        Directory.CreateDirectory(root);
        services.AddSingleton<GalbeRa.Backup.Modules.Images.IVolumeOpener>(new FileVolumeOpener(root));
        services.AddSingleton<GalbeRa.Backup.Modules.BareMetal.Capture.ISystemDiskReader>(new FileSystemDiskReader(root));
        services.AddSingleton<GalbeRa.Backup.Modules.BareMetal.Restore.IDiskInventory>(new FileDiskInventory(root));
        services.AddSingleton<GalbeRa.Backup.Modules.Vpn.WireGuard.Services.IServiceControlManager>(new FileServiceControlManager(Path.Combine(root, "services")));
        services.AddSingleton<GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels.ITunnelBackend>(sp => new FileTunnelBackend(sp.GetRequiredService<GalbeRa.Backup.Modules.Vpn.WireGuard.Services.TunnelServiceManager>(), Path.Combine(root, "tunnels")));
        services.AddSingleton<GalbeRa.Backup.Modules.Vpn.WireGuard.IKeyPairGenerator, ManagedKeyPairGenerator>();
        services.AddSingleton<GalbeRa.Backup.Modules.Vpn.WireGuard.Storage.IProtectedFileSystem, PlainProtectedFileSystem>();
        SqlServerStandIn.Add(services, root);
        return services;
    }
}
