using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.BareMetal.Capture;
using GalbeRa.Backup.Modules.BareMetal.Contracts;
using GalbeRa.Backup.Modules.BareMetal.Restore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.BareMetal;

/// <summary>
/// Bare metal: the raw image of the whole system disk with its layout, for encrypted jobs only, and what a
/// recovery reads the machine's disks through.
/// </summary>
public sealed class BareMetalModule : IBackupModule
{
    public string Name => BareMetalModuleInfo.Name;

    public string DisplayName => "Bare metal";

    public string Description => "Image brute du disque système et de sa table de partitions, pour une remise à nu.";

    public ModuleMaturity Maturity => ModuleMaturity.Preview;

    public int Lot => 4;

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // Off Windows the service's start puts stand-ins in their place.
        services.TryAddSingleton<ISystemDiskReader, WindowsSystemDiskReader>();
        services.TryAddSingleton<IDiskInventory, WindowsDiskInventory>();
        services.AddScoped<IBackupSourceProvider, BareMetalSource>();
    }
}
