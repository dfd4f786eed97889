/*
 * Fixed names for the bare-metal module, its layout blob, and its per-disk archives.
 */
namespace GalbeRa.Backup.Modules.BareMetal.Contracts;

public static class BareMetalModuleInfo
{
    public const string Name = "baremetal";
    public const string LayoutBlobName = "bare-metal.json.blob";

    /// <summary>
    /// For example, disk 0 gives "disk0.img.fidx".
    /// </summary>
    public static string DiskArchiveName(int diskNumber) => $"disk{diskNumber}.img.fidx";
}
