namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Jeton d'un appelant, pris avec l'identité <b>qu'il utilise déjà</b> plutôt que dérivé d'un impersonificateur.
/// </summary>
public interface ICallerToken : IDisposable
{
    /// <remarks>La copie est indépendante de ce jeton.</remarks>
    ICallerToken Duplicate();

    /// <summary>
    /// Vrai si ce jeton peut lire la ressource décrite par ce descripteur de sécurité, répertoire ou non.
    /// </summary>
    bool CanRead(byte[] securityDescriptor, bool directory);

    /// <summary>
    /// Exécute une action sous l'identité de ce jeton.
    /// </summary>
    Task RunAsync(Func<Task> action);
}
