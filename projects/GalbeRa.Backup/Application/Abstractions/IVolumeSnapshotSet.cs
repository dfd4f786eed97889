namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Les instantanés d'un passage de sauvegarde.
/// </summary>
/// <remarks>
/// Les libérer évite d'accabler le fournisseur des instantanés tant que la sauvegarde court.
/// </remarks>
public interface IVolumeSnapshotSet : IAsyncDisposable
{
    /// <summary>
    /// Chemin à lire à la place de <paramref name="originalPath"/> : si son volume a un instantané, la version figée de ce même chemin.
    /// </summary>
    string MapPath(string originalPath);
}
