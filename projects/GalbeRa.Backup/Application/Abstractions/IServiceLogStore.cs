using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Relecture du journal produit par le service.</summary>
public interface IServiceLogStore
{
    /// <summary>
    /// Bloc demandé, du plus récent au plus ancien.
    /// </summary>
    LogPageDto Read(LogQueryDto query);
}
