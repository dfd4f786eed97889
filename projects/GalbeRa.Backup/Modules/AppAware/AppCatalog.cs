using System.Text.Json;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>The catalog of application items.</summary>
internal sealed record AppCatalog(IReadOnlyList<AppRecord> Items)
{
    /// <summary>Well-known name of the catalog blob.</summary>
    public const string BlobName = "applications.json.blob";

    /// <summary>JSON options used for the catalog.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
