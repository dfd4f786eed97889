using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// Application-aware protection: SQL Server databases backed up as copy-only full dumps by the applications engine
/// and restored in the background (over themselves, or under a new name); the work folders left behind are cleaned
/// at start. Hyper-V and Active Directory are named by the sources, with no agent yet.
/// </summary>
public sealed class AppAwareModule : IBackupModule
{
    public string Name => AppAwareModuleInfo.Name;
    public string DisplayName => "Applications (SQL Server)";

    public string Description =>
        "Sauvegarde cohérente des bases SQL Server (copie complète) et leur restauration, en place ou sous un autre nom.";

    public ModuleMaturity Maturity => ModuleMaturity.Partial;
    public int Lot => 4;

    /// <summary>The snapshots are read and written through the Pbs repository, with its unlocked keys.</summary>
    public IReadOnlyList<string> DependsOn => ["pbs"];

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd keeps any TimeProvider that is already registered.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<AppRestoreRunner>();
        services.AddSingleton<WorkFolders>();
        // Resolved from WorkFolders, so the cleanup at start and the rest of the module share one
        // instance.
        services.AddSingleton<IStartupCleanup>(sp => sp.GetRequiredService<WorkFolders>());
        services.AddScoped<IBackupSourceProvider, AppBackupSource>();
        if (OperatingSystem.IsWindows())
        {
            // Elsewhere the service's start puts the stand-in of stubs/windows in their place.
            services.AddSingleton<SqlServerAgent>();
            // Both interfaces resolve to the same SqlServerAgent singleton.
            services.AddSingleton<IApplicationAgent>(sp => sp.GetRequiredService<SqlServerAgent>());
            services.AddSingleton<ISqlRestore>(sp => sp.GetRequiredService<SqlServerAgent>());
        }
        AppCommands.Add(services);
    }
}
