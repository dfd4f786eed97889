using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Modules.Vpn.WireGuard;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Services;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn;

/// <summary>
/// The VPN module: WireGuard profiles (<c>vpn.*</c>) and the tunnel opened around each use of a backup target
/// (<see cref="ITargetNetworkAccess"/>). Each tunnel runs as its own Windows service, the service executable started
/// with <c>/service</c> (<see cref="TunnelServiceHost.TryRunService"/>), next to GalbeRa.Backup.Tunnel.dll and wireguard.dll.
/// </summary>
public sealed class VpnModule : IBackupModule
{
    public string Name => VpnModuleInfo.Name;

    public string DisplayName => "VPN";

    public string Description => "WireGuard tunnels opened only while a backup, a prune or a test reaches its server.";

    public ModuleMaturity Maturity => ModuleMaturity.Preview;

    public int Lot => 5;

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd keeps a TimeProvider registered before this module, such as a fake one in tests,
        // and adds the system clock only when none is registered.
        services.TryAddSingleton(TimeProvider.System);
        // Every WireGuard path is derived from the product's data directory. The paths are
        // resolved once, when first requested.
        services.AddSingleton(sp => new WireGuardPaths(WireGuardPaths.Combine(sp.GetRequiredService<IProductFolders>().DataDirectory)));

        // Windows: the native key generator, the SCM, DPAPI, the configuration pipe and the adapter statistics.
        services.AddSingleton<IKeyPairGenerator, TunnelKeyPairGenerator>();
        services.AddSingleton<IProtectedFileSystem, WindowsProtectedFileSystem>();
        services.AddSingleton<ITunnelFileEncoder, DpapiTunnelFileEncoder>();
        services.AddSingleton<ITunnelConfigurationChannel>(sp => new NamedPipeTunnelConfigurationChannel(
            sp.GetRequiredService<ILogger<NamedPipeTunnelConfigurationChannel>>()));
        services.AddSingleton<IAdapterStatisticsReader, NtAdapterStatisticsReader>();
        services.AddSingleton<IServiceControlManager, ScmServiceControlManager>();
        // This is the executable each tunnel service is registered to start. When the process path
        // is unknown, it falls back to the service executable beside the app's assemblies.
        services.AddSingleton(sp => new TunnelServiceManager(
            sp.GetRequiredService<IServiceControlManager>(),
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GalbeRa.Backup.Service.exe"),
            sp.GetRequiredService<ILogger<TunnelServiceManager>>()));
        services.AddSingleton<ITunnelBackend>(sp => new ScmTunnelBackend(
            sp.GetRequiredService<TunnelServiceManager>(),
            sp.GetRequiredService<ITunnelFileEncoder>(),
            sp.GetRequiredService<IProtectedFileSystem>(),
            sp.GetRequiredService<ITunnelConfigurationChannel>(),
            sp.GetRequiredService<IAdapterStatisticsReader>(),
            sp.GetRequiredService<WireGuardPaths>().ActiveDirectory,
            sp.GetRequiredService<ILogger<ScmTunnelBackend>>()));

        services.AddSingleton<IVpnProvider, WireGuardProvider>();

        // One manager for the process: it counts the uses of each tunnel and closes it when idle.
        services.AddSingleton<VpnConnectionManager>();
        // Both of these registrations resolve the single manager instance. A separately
        // constructed hosted service would keep its own use counts and never close the tunnels
        // opened through this interface.
        services.AddSingleton<ITargetNetworkAccess>(sp => sp.GetRequiredService<VpnConnectionManager>());
        services.AddHostedService(sp => sp.GetRequiredService<VpnConnectionManager>());

        VpnCommandHandlers.Add(services);
    }
}
