namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Identifie un travail planifié.</summary>
public sealed record JobIdRequest(Guid Id);
