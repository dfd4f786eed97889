namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Un canal par lequel le service signale un événement, en plus de le consigner.
/// </summary>
/// <remarks>
/// L'envoi ne doit jamais faire échouer ce qui le motive.
/// </remarks>
public interface INotificationChannel
{
    /// <summary>Nom stable du canal, consigné à des fins de diagnostic.</summary>
    public string Name { get; }

    /// <summary>
    /// Handle your own failures here: a failed send must never make the triggering operation fail.
    /// </summary>
    Task SendAsync(Notification notification, CancellationToken cancellationToken);
}
