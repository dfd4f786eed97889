namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Gravité d'un signalement remis à l'opérateur par un canal, p. ex. une fenêtre au bureau ou un e-mail. La
/// valeur numérique sert à les ordonner : une valeur plus haute est une situation plus pressée.
/// </summary>
public enum NotificationSeverity
{
    /// <summary>
    /// Keep the members in ascending urgency, because their numeric values are compared.
    /// </summary>
    Information,
    Warning,
    Error,
}
