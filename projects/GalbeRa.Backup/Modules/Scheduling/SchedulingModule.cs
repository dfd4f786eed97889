using System;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Scheduling.Commands;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>
/// The module in charge of job scheduling and retention.
/// </summary>
public sealed class SchedulingModule : IBackupModule
{
    /// <inheritdoc />
    public string Name => "scheduling";

    /// <inheritdoc />
    public string DisplayName => "Planification et rétention";

    /// <inheritdoc />
    public string Description =>
        "Horaires de type calendrier Proxmox, fenêtres horaires et nettoyage selon les règles de rétention.";

    /// <inheritdoc />
    public ModuleMaturity Maturity => ModuleMaturity.Partial;

    /// <inheritdoc />
    public int Lot => 3;

    /// <inheritdoc />
    public void AddServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // TryAdd leaves a TimeProvider registered earlier, such as a test's, in place.
        services.TryAddSingleton(TimeProvider.System);

        // Both are singletons, so the runner and the scheduler live as long as the host rather
        // than for a single scope.
        services.AddSingleton<JobRunner>();
        // The hosted-service registration below resolves this same instance, so there is one
        // scheduler with one state.
        services.AddSingleton<JobScheduler>();

        // The hosted service is the same singleton instance, so the two registrations
        // never hold two schedulers with divergent state.
        services.AddHostedService(sp => sp.GetRequiredService<JobScheduler>());

        JobCommands.Add(services);
    }
}
