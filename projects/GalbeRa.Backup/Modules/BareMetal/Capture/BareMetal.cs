using System.Text.Json;

using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Capture;

/// <summary>
/// The bare-metal catalogue: which disk was imaged and how it was cut up (§8). This is the edge between
/// capture and restore — the restore reads this and writes a disk matching it. Stored as JSON beside
/// the image.
/// </summary>
internal sealed record BareMetalCatalog(DiskRecord Disk, DateTimeOffset CapturedUtc)
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; capture and restore must
    /// share one instance to round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
