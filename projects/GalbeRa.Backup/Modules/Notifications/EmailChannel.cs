/*
 * Exposes e-mail as the notification channel named "email" and forwards each notification, with
 * its cancellation token, to the injected delivery object's DeliverAsync.
 */
using System.Net.Mail;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>E-mail delivery, handed over to the notification delivery.</summary>
internal sealed class EmailChannel(NotificationDelivery delivery) : INotificationChannel
{
    public string Name => "email";

    public Task SendAsync(Notification notification, CancellationToken cancellationToken) => delivery.DeliverAsync(notification, cancellationToken);
}
