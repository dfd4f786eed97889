using System.Text.Json;
using System.Text.Json.Serialization;

using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// The local catalog of volumes this host can see, disks included.
/// </summary>
internal sealed record VolumeCatalog(
    IReadOnlyList<VolumeRecord> Volumes,
    IReadOnlyList<DiskRecord> Disks)
{
    /// <summary>
    /// Options shared by everything that reads or writes a catalog, so every
    /// host agrees on the names and nulls aren't written for an absent field.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
