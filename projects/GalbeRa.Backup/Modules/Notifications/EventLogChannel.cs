/*
 * Writes notifications to the Windows Application event log under one fixed source. SendAsync
 * opens a service scope for each call, reads the stored notification settings and writes only when
 * their event-log flag is on. Write can also be called directly with a chosen culture, and records
 * the short summary rather than the full body.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>Writes notifications to the Windows event log.</summary>
internal sealed class EventLogChannel(IServiceScopeFactory scopes) : INotificationChannel
{
    public const string Source = "GalbeRa.Backup";

    public string Name => "eventlog";

    public async Task SendAsync(Notification notification, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);

        await using var scope = scopes.CreateAsyncScope();
        // Missing settings fall back to a default instance, and Migrated() is applied in both
        // cases before the flag and culture are read.
        var settings = (await scope.ServiceProvider.GetRequiredService<IServiceSettingsStore>().ReadAsync<NotificationSettings>("notifications", cancellationToken) ?? new()).Migrated();
        if (settings.EventLog)
        {
            Write(notification, settings.ResolveCulture());
        }
    }

    /// <summary>Records the notification, already rendered in the recipient's language, with an
    /// entry type and event id per severity.</summary>
    public static void Write(Notification notification, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // The source is registered on first use, before any entry is written under it.
        if (!EventLog.SourceExists(Source))
        {
            EventLog.CreateEventSource(Source, "Application");
        }

        var (type, id) = notification.Severity switch
        {
            NotificationSeverity.Error => (EventLogEntryType.Error, 3000),
            NotificationSeverity.Warning => (EventLogEntryType.Warning, 2000),
            _ => (EventLogEntryType.Information, 1000)
        };

        var body = NotificationText.Summary(notification, culture);
        // Entries are capped at 30,000 characters, so a 40,000-character summary keeps only its
        // first 30,000.
        EventLog.WriteEntry(Source, body.Length > 30_000 ? body[..30_000] : body, type, id);
    }
}
