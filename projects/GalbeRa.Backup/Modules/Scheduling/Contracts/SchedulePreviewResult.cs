namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Prochaines exécutions planifiées d'une expression CRON.</summary>
public sealed record SchedulePreviewResult(bool IsValid, IReadOnlyList<DateTimeOffset> Next);
