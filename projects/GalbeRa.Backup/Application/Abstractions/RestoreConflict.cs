namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Conduite à tenir lorsqu'un élément restauré existe déjà à destination.</summary>
public enum RestoreConflict
{
    /// <summary>
    /// As the first member, KeepBoth is the value an unset field takes.
    /// </summary>
    KeepBoth,
    Overwrite,
    Skip,
}
