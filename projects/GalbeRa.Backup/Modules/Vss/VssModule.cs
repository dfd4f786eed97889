/*
 * Registers the WMI-based snapshot provider as the single ISnapshotProvider on Windows. Its other
 * members only describe the module.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Vss;

public sealed class VssModule : IBackupModule
{
    public string Name => "vss";
    public string DisplayName => "Instantanés VSS";

    public string Description =>
        "Instantanés Volume Shadow Copy pour lire les fichiers ouverts de façon cohérente.";

    public ModuleMaturity Maturity => ModuleMaturity.Stable;
    public int Lot => 3;

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // On other systems this module registers no snapshot provider.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ISnapshotProvider, WmiSnapshotProvider>();
        }
    }
}
