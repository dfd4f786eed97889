namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Rangement des secrets des cibles, qui ne figurent jamais dans la configuration.
/// </summary>
public interface ISecretStore
{
    /// <summary>Crée le secret si <paramref name="id"/> est <see langword="null"/>, sinon remplace celui qui s'y rattache.</summary>
    /// <returns>Identifiant à reporter sur la cible.</returns>
    /// <exception cref="KeyNotFoundException"><paramref name="id"/> ne désigne rien.</exception>
    Task<Guid> SaveAsync(Guid? id, string purpose, string value, CancellationToken cancellationToken);

    /// <exception cref="KeyNotFoundException"><paramref name="id"/> ne désigne rien.</exception>
    /// <exception cref="InvalidOperationException"><paramref name="id"/> a été protégé pour un autre <paramref name="purpose"/>.</exception>
    Task<string> ReadAsync(Guid id, string purpose, CancellationToken cancellationToken);

    /// <exception cref="InvalidOperationException"><paramref name="id"/> a été protégé pour un autre <paramref name="purpose"/>.</exception>
    Task DeleteAsync(Guid id, string purpose, CancellationToken cancellationToken);
}
