using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Images.Restore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// The volume images: a backup engine that images whole volumes into PBS, the list of the local volumes,
/// and the restore of a volume as a VHD or raw file, or over a volume.
/// </summary>
public sealed class ImagesModule : IBackupModule
{
    public string Name => ImagesModuleInfo.Name;

    public string DisplayName => "Images de volumes";

    public string Description => "Image bloc par bloc des volumes, restauration en disque virtuel ou sur un volume.";

    public ModuleMaturity Maturity => ModuleMaturity.Preview;

    public int Lot => 4;

    /// <summary>
    /// Images are written into PBS, so this module needs the pbs one loaded.
    /// </summary>
    public IReadOnlyList<string> DependsOn => ["pbs"];

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd leaves an earlier registration in place.
        services.TryAddSingleton(TimeProvider.System);

        // Off Windows the service's start puts a stand-in in its place.
        services.TryAddSingleton<IVolumeOpener, WindowsVolumeOpener>();
        // Scoped, so each backup scope gets its own source provider.
        services.AddScoped<IBackupSourceProvider, ImageBackupSource>();
        // A singleton, so the restore started by one command is the one later status and cancel
        // commands find.
        services.AddSingleton<ImageRestoreRunner>();

        ImageCommands.Add(services);
    }
}
