using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Paramètres d'un prune-job. PBS expose certains champs sous un nom wire en kebab-case
/// (`max-depth`, `keep-last`, ...) ; côté client ils restent accessibles sous leur nom C#
/// (`MaxDepth`, `KeepLast`, ...).
/// </summary>
public sealed record PruneJob(
    string? Id = null,
    string? Store = null,
    string? Ns = null,
    [property: JsonPropertyName("max-depth")]
    int? MaxDepth = null,
    string? Schedule = null,
    string? Comment = null,
    bool? Disable = null,
    [property: JsonPropertyName("keep-last")]
    int? KeepLast = null,
    [property: JsonPropertyName("keep-hourly")]
    int? KeepHourly = null,
    [property: JsonPropertyName("keep-daily")]
    int? KeepDaily = null,
    [property: JsonPropertyName("keep-weekly")]
    int? KeepWeekly = null,
    [property: JsonPropertyName("keep-monthly")]
    int? KeepMonthly = null,
    [property: JsonPropertyName("keep-yearly")]
    int? KeepYearly = null);
