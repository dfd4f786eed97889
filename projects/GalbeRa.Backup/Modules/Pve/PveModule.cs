using GalbeRa.Backup.Application.Modularity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Pve;

/// <summary>
/// Module Proxmox VE.
/// </summary>
public sealed class PveModule : IBackupModule
{
    /// <inheritdoc cref="IBackupModule.Name"/>
    public string Name => "pve";
    /// <inheritdoc cref="IBackupModule.DisplayName"/>
    public string DisplayName => "Proxmox VE";
    /// <inheritdoc cref="IBackupModule.Description"/>
    public string Description =>
        "Pilotage des sauvegardes des machines virtuelles et conteneurs Proxmox VE.";
    /// <inheritdoc cref="IBackupModule.Maturity"/>
    public ModuleMaturity Maturity => ModuleMaturity.Preview;
    /// <inheritdoc cref="IBackupModule.Lot"/>
    public int Lot => 6;

    /// <inheritdoc cref="IBackupModule.AddServices"/>
    public void AddServices(IServiceCollection services, IConfiguration configuration)
        => PveCommandHandlers.Add(services);
}
