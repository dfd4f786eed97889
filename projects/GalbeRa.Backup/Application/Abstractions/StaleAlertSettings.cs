namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Application-wide setting for flagging a job whose most recent
/// <i>successful</i> run is older than this in the job list.</summary>
/// <remarks>
/// Read from <c>appsettings.json</c>'s <c>alerts</c> section.
/// </remarks>
public sealed record StaleAlertSettings
{
    /// <summary>
    /// Must match the appsettings.json key; a missing section leaves StaleHours null, which turns
    /// the alert off.
    /// </summary>
    public const string Section = "alerts";

    /// <summary>
    /// Hours since a job's last successful run before it is flagged; <c>null</c>
    /// turns the whole alert off (consumers must handle null rather than
    /// treating it as a highly urgent/overdue state).
    /// </summary>
    public int? StaleHours { get; init; }
}
