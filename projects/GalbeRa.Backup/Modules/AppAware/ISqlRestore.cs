namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// Puts a SQL Server database back from its dump, as <see cref="AppRestoreRunner"/> asks it: over itself when
/// <paramref name="target"/> is <paramref name="original"/>, otherwise under the new name.
/// </summary>
internal interface ISqlRestore
{
    /// <summary>
    /// progress receives the running total of bytes received. SqlServerAgent compares original and
    /// target ignoring case to decide on a replace.
    /// </summary>
    Task RestoreAsync(string instance, Stream backup, string original, string target, Action<long> progress,
        CancellationToken cancellationToken);
}
