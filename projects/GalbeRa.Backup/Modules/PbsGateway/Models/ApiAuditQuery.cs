namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Requête de lecture du journal d'accès API PBS. Toutes les dimensions sont optionnelles.
/// </summary>
public sealed record ApiAuditQuery(
    int? Limit = null,
    string? Token = null,
    string? Ip = null,
    bool? ErrorsOnly = null);
