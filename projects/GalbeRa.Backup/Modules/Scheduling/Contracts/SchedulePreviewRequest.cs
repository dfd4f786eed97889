namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Demande les prochaines exécutions résultant d'une expression CRON.</summary>
public sealed record SchedulePreviewRequest(string Schedule, int Count);
