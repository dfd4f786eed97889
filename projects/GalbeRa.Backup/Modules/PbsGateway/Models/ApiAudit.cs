namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Une ligne du journal d'accès API PBS (<c>/var/log/proxmox-backup/api/access.log</c>).
/// <c>Token</c> et <c>Error</c> sont optionnels.
/// </summary>
public sealed record ApiAuditEntry(
    long Ts,
    string Ip,
    string Method,
    string Path,
    int Code,
    string? Token = null,
    int Ms = 0,
    string? Error = null);
