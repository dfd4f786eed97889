using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// Tells the roster of a notification: at once to whoever takes it immediately and may be messaged now, otherwise
/// it is held in the outbox for their digest (or for the end of their quiet hours).
/// </summary>
internal sealed class NotificationDelivery(IServiceScopeFactory scopes, IMailSender sender, TimeProvider time, ILogger<NotificationDelivery> logger)
{
    public async Task DeliverAsync(Notification notification, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);

        await using var scope = scopes.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IServiceSettingsStore>();
        var settings = ((await store.ReadAsync<NotificationSettings>(NotificationSettings.Section, cancellationToken)) ?? new()).Migrated();
        // With email off, nothing is sent or held.
        if (!settings.EmailEnabled)
        {
            return;
        }

        var situation = Situation(notification);
        // Quiet hours are judged in the host's local time.
        var local = TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone);
        var culture = settings.ResolveCulture();
        List<HeldNotice> held = [];
        foreach (var person in settings.People.Where(p => p.Receives(situation)))
        {
            // A digest recipient, or one in quiet hours, gets the notice held, not sent.
            if (person.Delivery != "Immediate" || !person.AllowsAt(local))
            {
                held.Add(new HeldNotice(person.Id, notification));
                continue;
            }

            try
            {
                await sender.SendAsync(settings, person.Address, MailComposer.Single(notification, culture, settings.Format == "Html"), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Kept for the next pass rather than lost.
                logger.LogWarning(ex, "Notification mail to person {Person} failed; it is held", person.Id);
                held.Add(new HeldNotice(person.Id, notification));
            }
        }

        // The outbox is written only when something was held.
        if (held.Count > 0)
        {
            await store.UpdateAsync<NotificationOutbox>(
                NotificationOutbox.Section,
                outbox => Task.FromResult(Hold(outbox ?? new NotificationOutbox(), held)),
                cancellationToken);
        }
    }

    /// <summary>The situation a notification stands for: its title key when it names one, else its severity's.</summary>
    public static string Situation(Notification notification) =>
        notification.TitleKey is { } key && NotificationSituations.All.Contains(key)
            ? key
            : notification.Severity switch
            {
                NotificationSeverity.Error => NotificationSituations.Failed,
                NotificationSeverity.Warning => NotificationSituations.Warning,
                _ => NotificationSituations.Succeeded,
            };

    /// <summary>Adds the notices, each person keeping only their newest <see cref="NotificationOutbox.MaxPerPerson"/>.</summary>
    private static NotificationOutbox Hold(NotificationOutbox outbox, IEnumerable<HeldNotice> added)
    {
        // Existing notices come before new ones, so for each person the earliest in this list are
        // dropped first. A person over the limit by two loses their first two.
        var all = outbox.Held.Concat(added).ToList();
        var kept = all
            .GroupBy(h => h.PersonId)
            .SelectMany(g => g.Skip(Math.Max(0, g.Count() - NotificationOutbox.MaxPerPerson)))
            .ToHashSet();
        // Survivors keep their original order.
        return outbox with { Held = [.. all.Where(kept.Contains)] };
    }
}
