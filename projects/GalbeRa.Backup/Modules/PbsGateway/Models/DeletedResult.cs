namespace GalbeRa.Backup.Modules.PbsGateway.Models;


/// <summary>Result of deleting a failure report.</summary>
public sealed record DeletedResult(
    string Deleted);
