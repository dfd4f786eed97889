using GalbeRa.Backup.Domain.Keys;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Stockage des clés de chiffrement du service : métadonnées lisibles côté UI, matériel clé
/// toujours sous forme chiffrée (protégée par le service).
/// </summary>
public interface IEncryptionKeyStore
{
    /// <summary>
    /// Returns the keys' metadata only. The material never appears in this list: it is read in
    /// clear only through ReadMaterialAsync, and that is private to the service. The key file comes
    /// through ReadKeyFileAsync, and the UI asks only for its fingerprint. Build anything meant for
    /// display from these entries, and keep the material calls for the service itself.
    /// </summary>
    Task<IReadOnlyList<EncryptionKey>> ListAsync(CancellationToken cancellationToken);

    /// <exception cref="KeyNotFoundException">La clé n'existe pas.</exception>
    Task<EncryptionKey> GetAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Enregistre une clé et son matériel. Le matériel est immédiatement protégé.</summary>
    Task AddAsync(EncryptionKey key, byte[] material, CancellationToken cancellationToken);

    /// <summary>
    /// Remplace le matériel d'une clé existante, par exemple après restauration depuis fichier. Ne touche pas aux
    /// sauvegardes déjà produites : elles ne sont pas rechiffrées, elles deviennent simplement à nouveau lisibles.
    /// </summary>
    /// <param name="keyFile">
    /// Fichier clé complet à reporter sur la clé, recopié tel quel dans chaque sauvegarde chiffrée, ou
    /// <see langword="null"/> pour conserver celui en place. Le fichier contient le matériel : il le remplace donc,
    /// sans quoi il procurerait la clé qu'on cherchait à réparer.
    /// </param>
    Task RepairAsync(Guid id, byte[] material, string? keyFile, CancellationToken cancellationToken);

    /// <summary>Met à jour les métadonnées d'une clé. Ne peut pas changer son identifiant, son type ni son matériel.</summary>
    Task UpdateAsync(EncryptionKey key, CancellationToken cancellationToken);

    /// <returns>Le matériel de la clé, en clair, privé du service uniquement.</returns>
    Task<byte[]> ReadMaterialAsync(Guid id, CancellationToken cancellationToken);

    /// <returns>
    /// Le fichier clé d'une clé asymétrique, tel que l'opérateur l'a fourni, ou <see langword="null"/> s'il
    /// n'est pas conservé. L'UI ne demande que son empreinte ; le fichier ne sert qu'à reconnaître, à réparer la
    /// clé et, dans l'agent, à s'armer.
    /// </returns>
    Task<string?> ReadKeyFileAsync(Guid id, CancellationToken cancellationToken);

    /// <exception cref="InvalidOperationException">La clé est encore référencée par une cible, une restauration ou la livraison.</exception>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
