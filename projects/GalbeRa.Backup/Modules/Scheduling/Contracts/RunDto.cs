namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Suivi d'une exécution (planifiée ou manuelle).</summary>
public sealed record RunDto(
    Guid Id,
    Guid JobId,
    string JobName,
    string StartedBy,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    string State,
    long BytesRead,
    long BytesUploaded,
    string? Snapshot,
    string? Message,
    string? CurrentItem);
