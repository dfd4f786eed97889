using System.Collections.Immutable;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Fabrique d'un nouvel enregistrement qui peut reprendre des fichiers d'une version précédente.
/// </summary>
public interface IReusingArchiveWriter : IArchiveWriter
{
   /// <summary>Enregistrement précédent disponible pour une reprise rapide.</summary>
   IReadOnlyList<ReusableChunk> PreviousChunks { get; }

   /// <summary>Position du prochain fichier que le nouvel enregistrement accueillera.</summary>
   long Position { get; }

   /// <summary>Enregistre la copie d'une série contiguë de fichiers sans les relire.</summary>
   Task ReuseAsync(IReadOnlyList<ReusableChunk> chunks, CancellationToken cancellationToken);
}
