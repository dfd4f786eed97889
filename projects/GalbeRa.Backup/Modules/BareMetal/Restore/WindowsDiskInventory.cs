using GalbeRa.Backup.Modules.Images;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>The machine's disks as Windows reports them: layout IOCTLs, storage identity, the disk under a drive letter.</summary>
internal sealed class WindowsDiskInventory : IDiskInventory
{
    public DiskRecord? Layout(int number) => VolumeNative.Disk(number);

    public DiskIdentity? Identity(int number) => WindowsDiskTarget.IdentityOf(number);

    public int? DiskOf(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (root is null || !ImageBackupSource.IsVolumeRoot(root, out var letter))
        {
            return null;
        }
        try
        {
            using var volume = VolumeNative.OpenDevice($@"\\.\{letter}:", 0);
            return VolumeNative.DeviceNumber(volume)?.Disk;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
