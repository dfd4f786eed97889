namespace GalbeRa.Backup.Modules.PbsGateway.Models;


/// <summary>Query parameters for listing tasks.</summary>
public sealed record GatewayTaskQuery(
    int? Limit = null,
    long? Since = null,
    long? Until = null,
    bool? ErrorsOnly = null,
    bool? RunningOnly = null,
    string? TypeFilter = null,
    string? StatusFilter = null);
