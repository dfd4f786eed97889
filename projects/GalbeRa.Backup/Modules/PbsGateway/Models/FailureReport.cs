namespace GalbeRa.Backup.Modules.PbsGateway.Models;


/// <summary>Snapshot failure report.</summary>
public sealed record FailureReport(
    string Datastore,
    string? Ns = null,
    string? Hostname = null,
    string? BackupId = null,
    FailureReportStatus? Status = null,
    string? Rc = null,
    string? Log = null)
{
    /// <summary>Maximum log length (32 KB).</summary>
    public const int MaxLogLength = 32768;
}
