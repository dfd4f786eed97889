namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Identifies one snapshot: <c>{namespace}/{type}/{id}/{time}</c>.
/// </summary>
/// <param name="Ns">Namespace path; empty string means the root (no <c>ns</c> query).</param>
/// <param name="BackupType">Backup type of the snapshot.</param>
/// <param name="BackupId">Guest/source identifier of the snapshot.</param>
/// <param name="BackupTime">Backup time as a Unix epoch in seconds (UTC).</param>
public sealed record SnapshotRef(string Ns, BackupKind BackupType, string BackupId, long BackupTime);
