namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Réglages nommés et typés du service.</summary>
public interface IServiceSettingsStore
{
    Task<T> ReadAsync<T>(string section, CancellationToken cancellationToken)
        where T : class;

    /// <summary>
    /// A plain write can erase a concurrent change. Use UpdateAsync whenever the new value is
    /// derived from the current one.
    /// </summary>
    Task WriteAsync<T>(string section, T value, CancellationToken cancellationToken)
        where T : class;

    /// <summary>
    /// Lit, modifie puis réécrit une section de manière atomique.
    /// </summary>
    /// <param name="change">
    /// Reçoit la valeur lue et rend celle à enregistrer. Aucun appel <see cref="WriteAsync{T}"/> concurrent ne peut
    /// s'intercaler entre la lecture et l'écriture.
    /// </param>
    Task<T> UpdateAsync<T>(string section, Func<T, Task<T>> change, CancellationToken cancellationToken)
        where T : class;
}
