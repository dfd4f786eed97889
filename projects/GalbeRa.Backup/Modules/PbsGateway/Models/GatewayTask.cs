using System.Text.Json;
using System.Text.Json.Serialization;


namespace GalbeRa.Backup.Modules.PbsGateway.Models;


/// <summary>A PBS task.</summary>
public sealed record GatewayTask(
    string Upid,
    string? WorkerType = null,
    string? WorkerId = null,
    long Starttime = 0,
    long? Endtime = null,
    string? Status = null,
    string? User = null)
{
    /// <summary>Extension data for fields not explicitly modeled.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
