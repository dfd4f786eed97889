namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Dispose each returned set as soon as the pass ends so the snapshot provider isn't overloaded.
/// Call RemoveLeftoversAsync to reclaim sets left by a crash; it removes only this product's own
/// snapshots.
/// </summary>
public interface ISnapshotProvider
{
    /// <summary>
    /// Crée un instantané de chaque volume, tous au même instant. La lecture que l'on en fait ne reflète donc aucune
    /// écriture faite après l'appel, ce qui permet à la sauvegarde d'avancer pendant qu'elle lit.
    /// </summary>
    /// <param name="volumes">Lettres sous forme <c>C:</c> ou <c>C:\</c>.</param>
    /// <param name="includeWriters">
    /// La tâche a-t-elle demandé les rédacteurs Volume Shadow Copy ? Sans cela l'instantané est quiesce-only, sûr mais
    /// plus pauvre : pas de points de reprise des applications.
    /// </param>
    Task<IVolumeSnapshotSet> CreateAsync(IReadOnlyList<string> volumes, bool includeWriters, CancellationToken cancellationToken);

   /// <summary>
   /// Supprime les instantanés que ce produit a déjà assemblés mais n'a pas pu effacer, p. ex. après un arrêt brutal
   /// du processus. Les autres sont laissés en place : Windows lui-même en
   /// possède et le produit ne doit pas se les approprier.
   /// </summary>
   Task RemoveLeftoversAsync(CancellationToken cancellationToken);
}
