using System.Text.Json;


namespace GalbeRa.Backup.Modules.PbsGateway.Models;


/// <summary>Task detail with optional log.</summary>
public sealed record GatewayTaskDetail(
    JsonElement Status,
    IReadOnlyList<string>? Log = null,
    int LogLines = 0);
