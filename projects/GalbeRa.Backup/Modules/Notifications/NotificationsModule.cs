using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// Tells people how the runs ended: by e-mail (at once, in a digest, or in a daily summary) and in the Windows
/// event log. Settings in the sections <c>notifications</c>, <c>notifications.outbox</c> and <c>alerts</c>.
/// </summary>
public sealed class NotificationsModule : IBackupModule
{
    public string Name => NotificationsModuleInfo.Name;

    public string DisplayName => "Notifications";

    public string Description => "Signale la fin des sauvegardes par e-mail et dans le journal des événements.";

    public ModuleMaturity Maturity => ModuleMaturity.Stable;

    public int Lot => 3;

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd keeps a TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IMailSender, MailKitSender>();
        services.AddSingleton<NotificationDelivery>();
        services.AddSingleton<INotificationChannel, EmailChannel>();
        if (OperatingSystem.IsWindows())
        {
            // Registered only on Windows, so elsewhere the event log channel does not exist.
            services.AddSingleton<INotificationChannel, EventLogChannel>();
        }

        services.AddSingleton<NotificationOutboxWorker>();
        // The hosted service resolves the same singleton, so RunOnceAsync can be called on the
        // very instance the host runs.
        services.AddHostedService(sp => sp.GetRequiredService<NotificationOutboxWorker>());
        NotificationCommands.Add(services);
    }
}
