/*
 * Immutable record pairing a logical name with a one-character type.
 */
namespace GalbeRa.Backup.Modules.AppAware;

internal sealed record BackupFile(string Logical, char Type);
