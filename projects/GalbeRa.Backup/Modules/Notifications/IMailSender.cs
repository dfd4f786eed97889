namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>Sends one composed mail to one address through the configured server.</summary>
internal interface IMailSender
{
    /// <summary>
    /// One recipient per call, so a failure affects only that address.
    /// </summary>
    Task SendAsync(NotificationSettings settings, string to, MailContent content, CancellationToken cancellationToken);
}
