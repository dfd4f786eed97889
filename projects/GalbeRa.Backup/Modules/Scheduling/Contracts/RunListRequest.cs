namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Liste les exécutions.</summary>
/// <param name="JobId">Restreint aux exécutions d'un travail ; <c>null</c> pour tous les travaux.</param>
/// <param name="Limit">Nombre maximal d'exécutions renvoyées.</param>
public sealed record RunListRequest(Guid? JobId, int Limit);
