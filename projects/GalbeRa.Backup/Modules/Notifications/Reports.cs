using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>One line of a summary, already rendered.</summary>
internal sealed record SummaryRow(string JobName, JobRunState State, string Detail);
