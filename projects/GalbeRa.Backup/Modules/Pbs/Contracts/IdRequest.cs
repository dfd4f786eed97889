namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>Targets a single key or target by id.</summary>
public sealed record IdRequest(Guid Id);
