using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Application.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the module catalog and each module's services (in catalog order), the core pipe commands, the
    /// dispatcher, the access rules and role resolver, the lock of the application and the deployment access.
    /// Returns the catalog.
    /// </summary>
    public static ModuleCatalog AddBackupApplication(
        this IServiceCollection services, IConfiguration configuration, IEnumerable<IBackupModule> modules)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var catalog = new ModuleCatalog(modules);
        services.AddSingleton(catalog);
        foreach (var module in catalog.Loaded)
        {
            module.AddServices(services, configuration);
        }

        // A list given by configuration replaces the default group, where Bind would add to it.
        var access = configuration.GetSection(AccessOptions.SectionName);
        services.AddOptions<AccessOptions>().Configure(options =>
        {
            options.AdministratorGroupSids = access.GetSection(nameof(options.AdministratorGroupSids)).Get<List<string>>() ?? options.AdministratorGroupSids;
            options.OperatorGroupSids = access.GetSection(nameof(options.OperatorGroupSids)).Get<List<string>>() ?? options.OperatorGroupSids;
        });
        services.AddSingleton<AccessRules>();
        services.AddSingleton<IRoleResolver, AccessRoleResolver>();
        services.AddSingleton<AppLockService>();
        services.AddSingleton<DeploymentAccess>();

        services.AddSingleton<IIpcCommandHandler, CoreStatusHandler>();
        services.AddSingleton<IIpcCommandHandler, CoreAccessHandler>();
        foreach (var add in new[] { true, false })
        {
            services.AddSingleton<IIpcCommandHandler>(sp => new CoreAccessChangeHandler(
                add, sp.GetRequiredService<AccessRules>(), sp.GetRequiredService<ILogger<CoreAccessChangeHandler>>()));
        }
        foreach (var command in CoreAppLockHandler.Commands)
        {
            services.AddSingleton<IIpcCommandHandler>(sp => new CoreAppLockHandler(command, sp.GetRequiredService<AppLockService>()));
        }
        services.AddSingleton<IpcDispatcher>();

        return catalog;
    }
}
