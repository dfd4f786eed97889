using System;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using Microsoft.EntityFrameworkCore;
using GalbeRa.Backup.Infrastructure.Ipc;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalbeRa.Backup.Infrastructure.Persistence;
using GalbeRa.Backup.Infrastructure.Security;
using GalbeRa.Backup.Infrastructure.Logging;

namespace GalbeRa.Backup.Infrastructure;

public static class DependencyInjection
{
    /// <summary>Enregistre la persistance SQLite, les secrets et l'IPC nommé.</summary>
    /// <param name="migrationsAssembly">
    /// Quand il est fourni (côté serveur), la base est gérée par les migrations EF Core dans cet
    /// assembly : le serveur les applique au démarrage. Quand il est absent (applicatif côté
    /// client), rien n'est exécuté sur le schéma — le serveur reste maître du contrat.
    /// </param>
    public static ProductPaths AddBackupInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        string? migrationsAssembly = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var paths = new ProductPaths(configuration["Backup:DataDirectory"]);
        services.AddSingleton(paths);
        // One ProductPaths instance serves both types.
        services.AddSingleton<IProductFolders>(paths);

        // Le chiffrement des colonnes sensibles est un interceptor global : tous les contextes
        // créés ensuite le portent, sans rien qu'un appelant doive penser à brancher.
        services.AddSingleton<ColumnCipher>();
        // The interceptor is one static instance shared by every context; it reaches the cipher
        // through BackupDbContext.Cipher, not through this container.
        services.AddDbContext<BackupDbContext>(options => options
                .UseSqlite($"Data Source={paths.DatabaseFile}",
                    sqlite => sqlite.MigrationsAssembly(migrationsAssembly))
                .AddInterceptors(ColumnEncryptionInterceptor.Instance),
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        // Migrations are applied only when an assembly was passed; the client registration never
        // touches the schema.
        services.AddSingleton(new DatabaseOptions(ApplyMigrations: migrationsAssembly is not null));
        services.AddHostedService<DatabaseInitializer>();

        // TryAdd keeps a TimeProvider registered before this call.
        services.TryAddSingleton(TimeProvider.System);

        // Les stores sont scoped : ils partagent le contexte d'une requête IPC. Le travail de fond
        // (planification, exécution des copies) ouvre un scope pendant toute sa passe — le scope
        // racine est réservé aux singletons (guides IPC/concurrence).
        services.AddScoped<ISecretStore, SecretStore>();
        services.AddScoped<ITargetStore, TargetStore>();
        services.AddScoped<IEncryptionKeyStore, EncryptionKeyStore>();
        services.AddScoped<IJobStore, JobStore>();
        services.AddScoped<IRunStore, RunStore>();

        // Réglages du service et verrou d'accès : singleton écrit chiffré côté serveur. Les DTO
        // ne portent jamais le secret : il est généré côté serveur et n'en sort pas.
        services.AddSingleton<IServiceSettingsStore>(sp => new JsonServiceSettingsStore(
            sp.GetRequiredService<ProductPaths>(), sp.GetRequiredService<ServiceKey>()));
        services.AddSingleton<IDeploymentAccessSource, RegistryDeploymentAccessSource>();

        // Récupération de la clé de service : fonctionne même alors que la base (chiffrée avec
        // cette clé) est illisible ; seule la filière Admins émet un reset noté au journal.
        services.AddSingleton<ServiceKey>();
        // Resolved through the factory so both types share the one ServiceKey; mapping the
        // interface to the type would build a second instance.
        services.AddSingleton<IServiceKeyRecovery>(sp => sp.GetRequiredService<ServiceKey>());
        services.AddSingleton<EncryptedServiceLog>();
        // Same pattern: the log store is the single EncryptedServiceLog instance.
        services.AddSingleton<IServiceLogStore>(sp => sp.GetRequiredService<EncryptedServiceLog>());
        // foreach gives each lambda its own command variable, so every handler keeps the command
        // of its iteration. One handler registration per command.
        foreach (var command in CoreLogsHandler.Commands)
        {
            services.AddSingleton<IIpcCommandHandler>(sp =>
                new CoreLogsHandler(command, sp.GetRequiredService<IServiceLogStore>(),
                    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CoreLogsHandler>>()));
        }

        foreach (var command in CoreServiceKeyHandler.Commands)
        {
            services.AddSingleton<IIpcCommandHandler>(sp => new CoreServiceKeyHandler(command,
                sp.GetRequiredService<IServiceKeyRecovery>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CoreServiceKeyHandler>>(),
                sp.GetService<IServiceRestart>()));
        }

        // Clé de chiffrement des secrets, versionnée et protégée DPAPI sous keys/. Fonctionne
        // aussi sans base : la clé existe (ou est créée) avant que la base ne soit consultée.
        services.AddSingleton<IDataKeyRing>(sp => new DpapiFileKeyRing(
            sp.GetRequiredService<ProductPaths>(), sp.GetRequiredService<ServiceKey>()));
        // Depends on IDataKeyRing above for its keys.
        services.AddSingleton<ISecretProtector, AesGcmSecretProtector>();

        // Le compte du service traverse l'interface admin : c'est lui qui doit accéder aux fichiers
        // qu'il manipule (déclarer un dossier source sous un compte qui ne peut pas le lire ferait
        // échouer chaque copie). Les administrateurs pourront de toute façon le retirer.
        if (OperatingSystem.IsWindows())
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // An identity without a User SID adds nothing.
            if (identity.User?.Value is { } serviceAccount)
            {
                // PostConfigure runs after every Configure, so the service SID is added on top of
                // configured groups instead of being replaced by them.
                services.PostConfigure<AccessOptions>(access => access.AdministratorGroupSids.Add(serviceAccount));
            }
        }

        services.AddOptions<PipeServerOptions>().Bind(configuration.GetSection("Backup:Pipe"));
        services.AddHostedService<NamedPipeIpcServer>();

        // Returned so the caller gets the registered instance without building the provider.
        return paths;
    }
}
